using System;

namespace Calderix.Focus.ListenerLines
{
	/// <summary>
	/// Line between two points in the x/z plane, in metres, with a name and display flags.
	/// </summary>
	public class ListenerLine
	{
		// attributes
		float x1;
		float z1;

		float x2;
		float z2;

		// selected flag
		public bool Selected = false;
		public bool Visible = true;

		// line name
		public string Name = "";

		/// <summary>
		/// a listener line is defined by two points in space
		/// </summary>
		/// <param name="x1">in meters</param>
		/// <param name="z1">in meters</param>
		/// <param name="x2">in meters</param>
		/// <param name="z2">in meters</param>
		public ListenerLine(float x1, float z1, float x2, float z2)
		{
			this.x1 = x1;
			this.z1 = z1;

			this.x2 = x2;
			this.z2 = z2;
		}

		/// <summary>
		/// a listener line is defined by two points in space
		/// </summary>
		/// <param name="visible">visibility status</param>
		/// <param name="name">name</param>
		/// <param name="x1">in meters</param>
		/// <param name="z1">in meters</param>
		/// <param name="x2">in meters</param>
		/// <param name="z2">in meters</param>
		public ListenerLine(bool visible, string name, float x1, float z1, float x2, float z2)
		{
			Visible = visible;
			Name = name;

			this.x1 = x1;
			this.z1 = z1;

			this.x2 = x2;
			this.z2 = z2;
		}

		/// <summary>
		/// update line if line is valid
		/// </summary>
		public void Update(float x1, float z1, float x2, float z2, string name)
		{
			// Invalid input is ignored, and the previous line and name are kept.
			if (IsValid(x1, z1, x2, z2, name))
			{
				Name = name;

				this.x1 = x1;
				this.z1 = z1;

				this.x2 = x2;
				this.z2 = z2;
			}
		}

		#region properties

		public float X1
		{
			get
			{
				return x1;
			}
		}

		public float Z1
		{
			get
			{
				return z1;
			}
		}

		public float X2
		{
			get
			{
				return x2;
			}
		}

		public float Z2
		{
			get
			{
				return z2;
			}
		}

		#endregion

		#region static class functions

		/// <summary>
		/// detect whether the parameter defined a valid line
		/// </summary>
		/// <returns>true if it's valid</returns>
		public static bool IsValid(float x1, float z1, float x2, float z2, string name)
		{
			// Each coordinate must lie within 0 to 1000 m inclusive.
			if (x1 < 0 || z1 < 0 || x2 < 0 || z2 < 0)
			{
				return false;
			}

			if (x1 > 1000 || z1 > 1000 || x2 > 1000 || z2 > 1000)
			{
				return false;
			}

			// x2 must exceed x1 by at least 0.5 m. For example, x1 2.0 with x2 2.4 is rejected.
			if (x2 - x1 < 0.5f)
			{
				return false;
			}

			if (x2 <= x1)
			{
				return false;
			}

			// Names need 1 to 20 characters. A null name throws here.
			if (name.Length < 1 || name.Length > 20)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// detect length of listener line (distance of two points)
		/// </summary>
		/// <returns>distance in meter</returns>
		public float GetLength()
		{
			// Straight-line distance: (0, 0) to (3, 4) gives 5.
			return (float)Math.Sqrt(Math.Pow(x2 - x1, 2) + Math.Pow(z2 - z1, 2));
		}

		#endregion

		public override string ToString()
		{
			// Rounds to one decimal: a length of 5.04 shows as "5.0 m", using the current
			// culture's separator.
			return string.Format("{0:0.0} m", Math.Round(GetLength(), 1));
		}
	}
}
