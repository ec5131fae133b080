/*
 * Writes each line it is given to the process's standard console output.
 */
using nCrunch.Client;

namespace NCrunch.Console
{
    public class ConsoleOutputWriter : IOutputWriter
    {
        public void WriteLine(string line)
        {
            System.Console.WriteLine(line);
        }
    }
}
