/*
 * Test assembly types that cover the ways a member can be reached: overloaded constructors,
 * instance and static fields, an auto-property, ref and out parameters, a static method, a nested
 * exception, a generic method, a licensed constructor and an explicit interface method.
 */
using System;
using System.ComponentModel;

// Types of the test assembly that the bridge tests drive and wrap.
namespace Samples
{
	public enum Color : short
	{
		Red = 1, Green = 2
	}

	public class Sample
	{
		public int Field;
		public static string Greeting = "hi";
		public Color Shade = Color.Green;

		public Sample()
		{
		}

		public Sample(int start)
		{
			Field = start;
		}

		public Sample(string text)
		{
			Field = text.Length;
		}

		public int Total { get; set; }

		public int Add(int a, ref int b, out string text)
		{
			// b is updated before the sum, so Add(2, ref b=3) leaves b at 5 and returns 7.
			b += a;
			text = "sum";
			return a + b;
		}

		public static double Half(double x)
		{
			return x / 2;
		}

		public void Fail()
		{
			// The inner ArgumentException gives a two-level exception chain to inspect.
			throw new InvalidOperationException("outer", new ArgumentException("inner"));
		}

		public T Echo<T>(T value)
		{
			return value;
		}
	}

	[LicenseProvider(typeof(LicFileLicenseProvider))]
	public class Licensed
	{
		public Licensed()
		{
			// Validate throws LicenseException when the type has no valid license.
			LicenseManager.Validate(typeof(Licensed));
		}
	}

	public interface IBox<T>
	{
		T Get();
	}

	public class Box : IBox<int>
	{
		/// <summary>
		/// Explicit implementation: Get is callable only through an IBox&lt;int&gt; reference.
		/// </summary>
		int IBox<int>.Get()
		{
			return 42;
		}
	}
}
