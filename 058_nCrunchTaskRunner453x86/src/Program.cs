/*
 * Forwards the process's command-line arguments, unchanged, to the shared task-runner entry point.
 */
using NCrunch.TaskRunner;

namespace nCrunch.TaskRunner453.x86 {
    public class Program {
        public static void Main(string[] args) {
            TaskRunnerProgram.Main(args);
        }
    }
}
