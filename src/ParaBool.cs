using System;

namespace Operators
{
	/// <summary>
	/// A class for boolean calculator parameter
	/// </summary>
	public class ParaBool : ICalcParameter
	{
		private bool val;
		private string name;

		/// <summary>
		/// Gets or sets the calculator parameter's value.
		/// </summary>
		/// <value>
		/// The value.
		/// </value>
		public object Value 
		{
			get {return val;}
			set
			{
				try
				{
					// Convert.ToBoolean accepts a bool, "True"/"False" in any case, or a number
					// where nonzero is true; null gives false.
					val=Convert.ToBoolean(value);
				}
				catch(Exception)
				{
					// Any value that cannot be converted (for example "yes") silently becomes
					// false, so the caller never sees an exception.
					val=false;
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
		/// Initializes a new instance of the <see cref="ParaBool"/> class.
		/// </summary>
		/// <param name="paraName">The name of the parameter.</param>
		/// <param name="oriVal">The initial value of the parameter</param>
		public ParaBool(string paraName, bool oriVal)
		{
			name=paraName;
			val=oriVal;
		}
	}
}
