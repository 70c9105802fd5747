/*
 * The sync hash of a local test case: a stable hex digest of its content (name, description,
 * sorted tags, background and scenario steps, examples), stored with the remote test case so that
 * a later push can tell whether it changed. The link tag, the file path and the line are left
 * out, so linking or moving a scenario does not change it.
 */
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using SpecSync.Projects;

namespace SpecSync.Synchronization.Hashing
{
    public interface ITestCaseSyncHashCalculator
    {
        string Calculate(LocalTestCase testCase);
    }

    public class TestCaseSyncHashCalculator : ITestCaseSyncHashCalculator
    {
        public string Calculate(LocalTestCase testCase)
        {
            var content = JsonConvert.SerializeObject(new
            {
                testCase.Name,
                testCase.Description,
                Tags = testCase.Tags.OrderBy(t => t, StringComparer.Ordinal),
                testCase.BackgroundSteps,
                testCase.Steps,
                testCase.Examples
            });
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(content)));
        }
    }
}
