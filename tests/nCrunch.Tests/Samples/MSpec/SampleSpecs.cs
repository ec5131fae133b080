/*
 * One context tagged Arithmetic: after establishing zero and adding 2 + 2, one specification
 * passes and one fails.
 */
using Machine.Specifications;

namespace MSpecSample
{
    [Tags("Arithmetic")]
    public class when_adding_two_and_two
    {
        static int result;

        Establish context = () => result = 0;

        Because of = () => result = 2 + 2;

        It should_give_four = () => result.ShouldEqual(4);

        It should_give_five = () => result.ShouldEqual(5);
    }
}
