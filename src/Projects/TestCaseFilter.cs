/*
 * The local test case condition of --filter / localTestCaseFilter.
 */
namespace SpecSync.Projects
{
    public class TestCaseFilter
    {
        public static TestCaseFilter? Parse(string? expression) => throw new NotSupportedException("Not available yet.");

        public bool Matches(LocalTestCase testCase) => throw new NotSupportedException("Not available yet.");
    }
}
