using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace EvleLia.Client;

/// <summary>
/// Yönetici yetkisi yardımcıları: yükseltilmiş bir pencereye uzaktan operatör girdisi
/// ULAŞMAZ (UIPI), bu yüzden hosting/paylaşım yönetici olarak olmalı.
/// </summary>
[SupportedOSPlatform("windows")]
public static class Elevation
{
    public static bool IsElevated
    {
        get
        {
            try
            {
                using var id = WindowsIdentity.GetCurrent();
                // Under UAC, an administrator's unelevated token does not report the Administrator
                // role. True therefore means the process is running elevated.
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Uygulamayı yönetici (UAC) olarak yeniden başlatır. Kullanıcı UAC'ı reddederse false döner.
    /// </summary>
    public static bool TryRelaunchAsAdmin(string arguments = "")
    {
        try
        {
            // Under Mono the process is the runtime (mono-sgen); Mono's Process.Start runs the
            // program's own .exe by itself.
            var exe = Type.GetType("Mono.Runtime") is not null
                ? System.Reflection.Assembly.GetEntryAssembly()?.Location
                : Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe))
            {
                return false;
            }

            // UseShellExecute is required for the "runas" verb, which triggers the UAC prompt. The
            // current process keeps running, and the caller decides whether to exit.
            Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Path.GetDirectoryName(exe) ?? Environment.CurrentDirectory,
            });
            // True only means the elevated process was launched, not that it started successfully.
            return true;
        }
        catch (Win32Exception)
        {
            // Kullanıcı UAC istemini iptal etti
            return false;
        }
        catch
        {
            // Any other launch failure is treated the same as a declined prompt.
            return false;
        }
    }
}
