/*
 * The local feature-file project: the scenarios of the *.feature files under the base folder,
 * narrowed by the source file filter and the local test case filter.
 */
using SpecSync.Configuration;
using SpecSync.Tracing;

namespace SpecSync.Projects
{
    public class LocalProject
    {
        public LocalProject(SpecSyncConfiguration configuration, SpecSync.IO.IFileSystem fileSystem, ISpecSyncTracer tracer)
        {
        }

        public IReadOnlyList<LocalTestCase> LoadTestCases() => throw new NotSupportedException("Not available yet.");

        public IReadOnlyList<LocalTestCase> LoadAllTestCases() => throw new NotSupportedException("Not available yet.");
    }
}
