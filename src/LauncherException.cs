/*
 * Exception the installer throws with a readable message for each failure.
 */
namespace OriginsLauncher.Core;

public sealed class LauncherException:Exception
{
    public LauncherException(string message):base(message){}
}
