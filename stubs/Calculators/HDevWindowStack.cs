// Stand-in for the outside image library's HDevWindowStack (the stack of open window handles that exported
// HDevelop code uses), written for this project.
using System.Collections.Generic;

namespace Calculators
{
    public static class HDevWindowStack
    {
        static readonly List<HTuple> stack = new List<HTuple>();

        public static void Push(HTuple windowHandle)
        {
            lock (stack) stack.Add(new HTuple(windowHandle));
        }

        /// <summary>Removes and returns the active (top) window handle.</summary>
        public static HTuple Pop()
        {
            lock (stack)
            {
                if (stack.Count == 0) throw new CalculatorException("HDevWindowStack.Pop: no window is open");
                HTuple top = stack[stack.Count - 1];
                stack.RemoveAt(stack.Count - 1);
                return top;
            }
        }

        /// <summary>The active (top) window handle.</summary>
        public static HTuple GetActive()
        {
            lock (stack)
            {
                if (stack.Count == 0) throw new CalculatorException("HDevWindowStack.GetActive: no window is open");
                return new HTuple(stack[stack.Count - 1]);
            }
        }

        public static bool IsOpen()
        {
            lock (stack) return stack.Count > 0;
        }
    }
}
