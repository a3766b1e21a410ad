/*
 * Defines a class that gives each instance its own private text buffer.
 */
using System.Text;

namespace DraviTor
{
    public class PelneNex
    {
        /// <summary>
        /// Created with each new instance, so the buffer starts out empty.
        /// </summary>
        private StringBuilder _msg = new StringBuilder();
    }
}
