/*
 * Placeholder: the local feature-file project, filled by the push issue.
 */
namespace SpecSync.Projects
{
}
