// Stand-in for the outside image library's exception type, written for this project.
using System;

namespace Calculators
{
    public class CalculatorException : Exception
    {
        public CalculatorException(string message) : base(message) { }

        public CalculatorException(HTuple error) : base(error.ToString()) { }

        public void ToHTuple(out HTuple error)
        {
            error = new HTuple(Message);
        }

        /// <summary>The error for an operator that this stand-in does not compute yet.</summary>
        internal static CalculatorException NotYet(string op)
        {
            return new CalculatorException(op + " is not available in this stand-in yet");
        }
    }
}
