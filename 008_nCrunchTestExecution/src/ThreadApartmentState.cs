/*
 * Names the two COM thread apartment models, single-threaded and multithreaded.
 */
namespace nCrunch.TestExecution
{
    public enum ThreadApartmentState
    {
        STA, MTA
    }
}
