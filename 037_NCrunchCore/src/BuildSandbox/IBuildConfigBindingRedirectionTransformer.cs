/*
 * Contract for rewriting build config file contents from binding redirections.
 */
namespace nCrunch.Core.BuildSandbox
{
    public interface IBuildConfigBindingRedirectionTransformer
    {
        string TransformBuildConfigFileContents(string bindingRedirections);
    }
}
