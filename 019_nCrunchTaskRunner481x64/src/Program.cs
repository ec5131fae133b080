/*
 * Process entry point that hands its command-line arguments, unchanged, to TaskRunnerProgram.Main.
 */
using NCrunch.TaskRunner;
using System;

namespace nCrunch.TaskRunner481.x64
{
    public class Program
    {
        public static void Main(String[] args)
        {
            TaskRunnerProgram.Main(args);
        }
    }
}
