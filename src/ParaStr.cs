namespace Operators
{
	/// <summary>
	/// A calculator parameter class for strings
	/// </summary>
	public class ParaStr : ICalcParameter
	{
		#region Fields
		private string val;
		private string name;
		private string[] list;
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
					// Any object is accepted as its ToString text, even one not in ValList; a null
					// value throws here because there is no fallback.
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
		/// An array of pre-set string values which are avaliable to users 
		/// when editing the parameter.
		/// </summary>
		public string[] ValList { get { return list; } }
		#endregion
		
		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="ParaStr"/> class.
		/// </summary>
		/// <param name="paraName">The name of the calculator parameter.</param>
		/// <param name="oriVal">The initial value of the parameter</param>
		public ParaStr(string paraName, string oriVal, string[] paraList)
		{
			name = paraName;
			val = oriVal;
			// The array is kept by reference, so later changes to it by the caller show up in
			// ValList.
			list = paraList;
		}
		#endregion
		
	}
}
