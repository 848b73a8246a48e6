// Stands in for ClickOnce's deployment API (System.Deployment.Application): Mono's System.Deployment is
// empty, and nothing here is installed by ClickOnce, so there is never a current deployment.
namespace System.Deployment.Application;

public class InvalidDeploymentException : SystemException
{
    public InvalidDeploymentException(string message) : base(message) { }
}

public class UpdateCheckInfo
{
    public Version AvailableVersion { get; }
}

public sealed class ApplicationDeployment
{
    ApplicationDeployment() => throw NotDeployed();

    // True only when the application was activated from a ClickOnce manifest.
    public static bool IsNetworkDeployed => AppDomain.CurrentDomain.ActivationContext != null;
    public static ApplicationDeployment CurrentDeployment => throw NotDeployed();

    public bool CheckForUpdate() => throw NotDeployed();
    public UpdateCheckInfo CheckForDetailedUpdate() => throw NotDeployed();
    public Version CurrentVersion => throw NotDeployed();
    public string UpdatedApplicationFullName => throw NotDeployed();
    public Uri UpdateLocation => throw NotDeployed();

    static InvalidDeploymentException NotDeployed() => new InvalidDeploymentException("Application identity is not set: the application is not deployed by ClickOnce.");
}
