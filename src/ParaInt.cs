using System;

namespace Operators
{
	/// <summary>
	/// A calculator parameter class for integer
	/// </summary>
	public class ParaInt : ICalcParameter
	{
		#region Fields
		private int val, max, min, inc;
		private string name;
		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the parameter's current value.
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
					// Convert.ToInt32 rounds a double to even, so 2.5 gives 2 and 3.5 gives 4;
					// null gives 0.
					val = Convert.ToInt32(value);
				}
				catch (Exception)
				{
					// Unparsable text or a value beyond the Int32 range (OverflowException) falls
					// back to 0, which is not checked against Min or Max.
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
			get { return name; }
		} 

		/// <summary>
		/// The largest allowed value of the parameter
		/// </summary>
		public int Max { get { return max; } }

		/// <summary>
		/// The smallest allowed value of the calculator parameter
		/// </summary>
		public int Min { get { return min; } }

		/// <summary>
		/// When increasing/decreasing the value via the GUI, 
		/// this property determines the changing steps. 
		/// </summary>
		public int Increment { get { return inc; } }
		#endregion

		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="ParaInt"/> class.
		/// </summary>
		/// <param name="paraName">The name of the parameter.</param>
		/// <param name="oriVal">The initial value of the parameter</param>
		/// <param name="paraMin">The smallest allowed value of the parameter.</param>
		/// <param name="paraMax">The largest allowed value of the parameter.</param>
		/// <param name="increment">A number determines the changing steps when increasing/decreasing th
		/// parameter value.</param>
		public ParaInt(string paraName, int oriVal, int paraMin, int paraMax, int increment)
		{
			name=paraName;
			// The initial value is stored as given and is not checked against paraMin or paraMax.
			val=oriVal;
			min=paraMin;
			max=paraMax;
			inc=increment;
		}
		#endregion
		
	}
}
