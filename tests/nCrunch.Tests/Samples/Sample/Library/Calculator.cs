/*
 * Plain integer addition, tested by the Library.Tests project beside it.
 */
namespace Library
{
    public static class Calculator
    {
        public static int Add(int a, int b) => a + b;
    }
}
