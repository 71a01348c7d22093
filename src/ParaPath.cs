namespace Operators
{
	/// <summary>
	/// A class for calculator parameter store path names.
	/// </summary>
	public class ParaPath : ICalcParameter
	{
		private string val;
		private string name;
		
		/// <summary>
		/// Gets or sets the calculator parameter's current value.
		/// </summary>
		/// <value>
		/// The value.
		/// </value>
		public object Value
		{
			get { return val; }
			set
			{
					// Any object is stored as its ToString text and no check is made that the path
					// exists; a null value throws here because there is no fallback.
					val = value.ToString();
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
		/// Initializes a new instance of the <see cref="ParaPath"/> class.
		/// </summary>
		/// <param name="paraName">Name of the calculator parameter.</param>
		/// <param name="oriVal">The initial value of the parameter.</param>
		public ParaPath(string paraName, string oriVal)
		{
			name = paraName;
			// The initial path is stored as given, so it can be null until the setter runs.
			val = oriVal;
		}
		
	}
}
