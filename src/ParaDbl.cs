using System;

namespace Operators
{
	/// <summary>
	/// A class for double precision floating point number  calculator  parameter
	/// </summary>
	public class ParaDbl : ICalcParameter
	{
		#region Fields

		private double val, max, min, inc;
		private string name;

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the calculator's parameter's current value.
		/// </summary>
		/// <value>
		/// The value.
		/// </value>
		public object Value
		{
			get { return val; }
			set
			{
				try
				{
					val = Convert.ToDouble(value);
				}
				catch (Exception)
				{
					// Bad input falls back to 0 even when 0 lies outside Min..Max; this setter
					// never checks the limits.
					val = 0;
				}
			}
		}

		/// <summary>
		/// Gets the calculator parameter's name.
		/// </summary>
		/// <value>
		/// The name.
		/// </value>
		public string Name
		{
			get {return name;}
		} 

		/// <summary>
		/// The largest allowed value of the parameter
		/// </summary>
		public double Max { get { return max; } }
		/// <summary>
		/// The smallest allowed value of the calculator parameter
		/// </summary>
		public double Min { get { return min; } }
		/// <summary>
		/// When increasing/decreasing the value via the GUI, 
		/// this property determines the changing steps. 
		/// </summary>
		public double Increment { get { return inc; } }
		#endregion

		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="ParaDbl"/> class.
		/// </summary>
		/// <param name="paraName">The name of the calculator parameter.</param>
		/// <param name="oriVal">The initial value of the parameter</param>
		/// <param name="paraMin">The smallest allowed value of the parameter.</param>
		/// <param name="paraMax">The largest allowed value of the parameter.</param>
		/// <param name="increment">A number determines the changing steps when increasing/decreasing th
		/// parameter value.</param>
		public ParaDbl(string paraName, double oriVal, double paraMin, double paraMax, double increment)
		{
			name=paraName;
			// The initial value is stored as given and is not checked against paraMin or paraMax.
			val=oriVal;
			min=paraMin;
			max=paraMax;
			// Min, Max and Increment are fixed here; no member of this class changes them
			// afterwards.
			inc=increment;
		}
		#endregion

	}
}
