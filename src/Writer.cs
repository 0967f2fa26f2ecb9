/*
 * Lets report code write to the console, to a file or to nowhere through one interface. Subclasses
 * implement only the two writeLine methods, and the base class builds the blank-line, indented and
 * exception overloads on top of them. SilentWriter discards every line.
 */
using System;
using System.IO;

namespace TordaZa.Tools
{
    public abstract class Writer : IDisposable
    {
        public abstract void writeLine(String value);
        public abstract void writeLine(String format, params Object[] arg);

        public virtual void Dispose()
        {
        }

        public void writeLine()
        {
            writeLine("");
        }

        public void writeError(Exception e)
        {
            // Uses ToString, so the exception type and stack trace are written along with the
            // message.
            writeLine("Error: {0}", e.ToString());
        }

        public void writeLine(int indent, String value)
        {
            writeLine("".PadLeft(indent) + value);
        }

        public void writeLine(int indent, String format, params Object[] arg)
        {
            // The indent is added in front of the format string itself, so the spaces are literal
            // text and the placeholders keep their numbering.
            writeLine("".PadLeft(indent) + format, arg);
        }
    }

    public class SilentWriter : Writer
    {
        public override void writeLine(String value)
        {
        }

        public override void writeLine(String format, params Object[] arg)
        {
        }
    }

    public class ConsoleWriter : Writer
    {
        public override void writeLine(String value)
        {
            Console.WriteLine(value);
        }

        public override void writeLine(String format, params Object[] arg)
        {
            Console.WriteLine(format, arg);
        }
    }

    public class FileWriter : Writer
    {
        private StreamWriter myWriter;

        public FileWriter(String path)
        {
            myWriter = new StreamWriter(path);
        }

        /// <summary>
        /// Closing the StreamWriter flushes lines still in its buffer, so the file should be
        /// disposed once writing is finished.
        /// </summary>
        public override void Dispose()
        {
            myWriter.Dispose();
        }

        public override void writeLine(String value)
        {
            myWriter.WriteLine(value);
        }

        public override void writeLine(String format, params Object[] arg)
        {
            myWriter.WriteLine(format, arg);
        }
    }

}
