/*
 * Wraps System.Console for the tool's interactive output: coloured messages, a title banner,
 * key-press prompts, and a one-line progress bar with a status line beneath it. Most writers set a
 * colour, write, and then reset to White rather than to the previous colour; only
 * RenderConsoleProgress saves and restores it. Centering and full-width rules assume the
 * 150-column width SetConsoleSize tries to apply, while the progress bar measures the real window
 * width.
 */
using System;

namespace Solution.Cmd.Helper
{
    public class ConsoleHelper
    {
        /// <summary>
        /// The width used for centering, and the number of columns set in SetConsoleSize.
        /// </summary>
        private const int CONSOLE_WIDTH = 150;

        #region Methods

        /// <summary>
        /// Ask to the user if he wants to continue
        /// </summary>
        /// <returns>Returns true if the user wants to continue, false otherwiser</returns>
        public static bool AskForContinue()
        {
            System.Console.WriteLine("Do you want to continue? (Enter, space, y or 1 to continue)");

            SetConsoleSize();

            ConsoleKeyInfo key = System.Console.ReadKey();

            // ReadKey echoes the pressed key without a newline, so this WriteLine keeps later
            // output off the prompt line.
            System.Console.WriteLine();

            // Y, Enter, Space, and 1 on either the main row or the number pad mean yes; every
            // other key, including N and Escape, returns false.
            if (key.Key == ConsoleKey.Y)
            {
                return true;
            }
            else if (key.Key == ConsoleKey.Enter)
            {
                return true;
            }
            else if (key.Key == ConsoleKey.Spacebar)
            {
                return true;
            }
            else if (key.Key == ConsoleKey.NumPad1 || key.Key == ConsoleKey.D1)
            {
                return true;
            }

            return false;
        }

        public static bool AskForRetry()
        {
            System.Console.WriteLine("Retry (r) or abort (a) ?");

            SetConsoleSize();

            ConsoleKeyInfo key = System.Console.ReadKey();

            System.Console.WriteLine();

            // Only R returns true; A and every other key count as abort.
            if (key.Key == ConsoleKey.A)
            {
                return false;
            }
            else if (key.Key == ConsoleKey.R)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Write the solution summary
        /// </summary>
        public static void DisplaySummary(string title, string desc)
        {
            System.Console.Title = title;
            ConsoleHelper.WriteFullLine('=', ConsoleColor.Gray);
            ConsoleHelper.WriteCenter(title, ConsoleColor.White);
            ConsoleHelper.WriteFullLine('=', ConsoleColor.Gray);

            System.Console.WriteLine(desc);

            System.Console.WriteLine();
        }

        public static void End()
        {
            System.Console.WriteLine();
            System.Console.WriteLine("Press a key to close this window");
            System.Console.Title = "Completed";
            // Read blocks until input arrives, keeping the window open at the end of the run.
            System.Console.Read();
        }

        public static void RenderConsoleProgress(int percentage, string message)
        {
            System.Console.CursorVisible = false;
            ConsoleColor currentForeColor = System.Console.ForegroundColor;
            System.Console.ForegroundColor = ConsoleColor.Blue;

            System.Console.CursorLeft = 0;
            int width = System.Console.WindowWidth - 1;
            // The filled share is truncated: with a 150-column window, width is 149, so 40 percent
            // gives 59 blocks followed by 90 spaces. Percentage must stay within 0 to 100, since
            // above 100 the space count goes negative and the string constructor throws.
            int numberOfDashes = (int)((double)width * percentage / 100);
            string progress = new string('▒', numberOfDashes) + (new string(' ', (width - numberOfDashes)));
            System.Console.Write(progress);

            if (string.IsNullOrEmpty(message))
                message = string.Empty;

            // The message goes on the next row, then the cursor moves back up so the next call
            // redraws the bar over the same row.
            System.Console.CursorTop++;
            OverwriteConsoleMessage(message);
            System.Console.CursorTop--;
            System.Console.ForegroundColor = currentForeColor;
            System.Console.CursorVisible = true;
        }

        public static void SetConsoleSize()
        {
            try
            {
                // Any exception from resizing, such as a size larger than the screen allows, is
                // swallowed so prompts and banners still work at the current size.
                Console.WindowHeight = 55;
                Console.WindowWidth = CONSOLE_WIDTH;
                Console.BufferHeight = 9999;
            }
            catch (Exception)
            {
            }
        }

        public static void Write(string message, ConsoleColor color)
        {
            System.Console.ForegroundColor = color;
            System.Console.Write(message);
            System.Console.ForegroundColor = ConsoleColor.White;
        }

        public static void WriteError(string message)
        {
            ConsoleHelper.WriteLine(message, ConsoleColor.Red);
        }

        public static void WriteWarning(string message)
        {
            ConsoleHelper.WriteLine(message, ConsoleColor.Yellow);
        }

        public static void WriteSuccess(string message)
        {
            ConsoleHelper.WriteLine(message, ConsoleColor.Green);
        }

        /// <summary>
        /// Write a message at the center of the console output
        /// </summary>
        /// <param name="message">messager</param>
        /// <param name="color">console text color</param>
        public static void WriteCenter(string message, ConsoleColor color)
        {
            // With a 20-character title, spaces is (150 - 20) / 2 = 65. A message longer than 150
            // characters gives a negative count, and PadLeft then returns the message unchanged.
            int spaces = (CONSOLE_WIDTH - message.Length) / 2;

            System.Console.ForegroundColor = color;
            System.Console.WriteLine(message.PadLeft(message.Length + spaces, ' '));
            System.Console.ForegroundColor = ConsoleColor.White;
        }

        public static void WriteFullLine(char value, ConsoleColor color)
        {
            System.Console.ForegroundColor = color;
            // The rule is 149 characters, one column short of CONSOLE_WIDTH.
            System.Console.WriteLine(string.Empty.PadLeft(149, value));
            System.Console.ForegroundColor = ConsoleColor.White;
        }

        public static void WriteLine(string message, ConsoleColor color)
        {
            System.Console.ForegroundColor = color;
            System.Console.WriteLine(message);
            System.Console.ForegroundColor = ConsoleColor.White;
        }

        public static void WriteLine(string message, ConsoleColor color, params object[] args)
        {
            System.Console.ForegroundColor = color;
            System.Console.WriteLine(message, args);
            System.Console.ForegroundColor = ConsoleColor.White;
        }

        public static void WriteSeparator()
        {
            WriteFullLine('=', ConsoleColor.Cyan);
            System.Console.WriteLine();
        }

        public static void WriteUnderlinedMessage(string message, ConsoleColor color, bool underlineAllWidth)
        {
            System.Console.ForegroundColor = color;
            System.Console.WriteLine(message);

            // Otherwise the underline has exactly as many dashes as the message has characters.
            if (underlineAllWidth)
                WriteFullLine('-', color);
            else
                System.Console.WriteLine(string.Empty.PadLeft(message.Length, '-'));

            System.Console.ForegroundColor = ConsoleColor.White;
        }

        #endregion Methods

        #region Internal methods

        private static void OverwriteConsoleMessage(string message)
        {
            System.Console.CursorLeft = 0;
            int width = System.Console.WindowWidth - 1;

            // Longer messages are cut to width - 3 characters plus an ellipsis, so with width 149
            // a 200-character message becomes 146 characters and ..., exactly 149 long.
            if (message.Length > width)
                message = string.Format("{0}...", message.Substring(0, width - 3));

            // Padding with spaces to the full width erases leftover text from a longer message
            // written earlier on the same row.
            message = string.Format("{0}{1}", message, new string(' ', (width - message.Length)));
            System.Console.Write(message);
        }

        #endregion Internal methods
    }
}
