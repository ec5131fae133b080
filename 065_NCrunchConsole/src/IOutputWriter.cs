/*
 * Declares an output sink that takes text one line at a time.
 */
namespace NCrunch.Console
{
    public interface IOutputWriter
    {
        void WriteLine(string line);
    }
}
