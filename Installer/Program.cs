/*
 * Installs the iConnectRU client by first relaunching itself with administrator rights. It then
 * unpacks embedded resources into a fresh temp folder and installs AmneziaWG and OpenVPN through
 * msiexec when their executables are missing. It copies the client, agent and core binaries into
 * Program Files and registers the agent as a demand-start service that the installing user may
 * start and stop. Main runs the whole sequence, and the helpers run external tools and turn bad
 * exit codes into exceptions that Main reports in a message box. The temp folder is removed at the
 * end whether or not the install succeeded.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32;

/// <summary>
/// Declares the Win32 MessageBox through P/Invoke so messages can be shown without creating a form.
/// </summary>
internal static class NativeMethods
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern int MessageBox(nint window, string text, string caption, uint type);
}

internal class Program
{
    /// <summary>
    /// Runs twice in the normal flow. The first, non-elevated launch only starts an elevated copy
    /// and returns, and that elevated copy does the install.
    /// </summary>
    private static void Main(string[] args)
    {
        // Checks the embedded resources in three passes and throws InvalidDataException on the
        // first failure. The passes are a minimum length for all eight, an exact SHA-256 match for
        // five of them, and the layout of the license archive. App and Agent are only
        // size-checked.
        void VerifyEmbeddedPayload()
        {
            var minimumSizes = new Dictionary<string, long>
            {
                ["IConnect.Payload.App"] = 1_048_576,
                ["IConnect.Payload.Agent"] = 1_048_576,
                ["IConnect.Payload.AwgMsi"] = 1_048_576,
                ["IConnect.Payload.OpenVpnMsi"] = 1_048_576,
                ["IConnect.Payload.Xray"] = 1_048_576,
                ["IConnect.Payload.Wintun"] = 65_536,
                ["IConnect.Payload.Cloak"] = 1_048_576,
                ["IConnect.Payload.Licenses"] = 16_384
            };
            foreach (var expected in minimumSizes)
            {
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(expected.Key)
                    ?? throw new InvalidDataException("Отсутствует " + expected.Key);
                if (stream.Length < expected.Value)
                    throw new InvalidDataException("Повреждён " + expected.Key);
            }
            var hashes = new Dictionary<string, string>
            {
                ["IConnect.Payload.AwgMsi"] = "A1B48EA8699CD347832A3691D832004574EF8AD65BCF887611AC8ACB99B7DE8B",
                ["IConnect.Payload.OpenVpnMsi"] = "9069A48397C4FD4135FB9C9BAEA4863C74A465651F67E55A423A433E503100BB",
                ["IConnect.Payload.Xray"] = "0D0FC0EA2B05641ACB78C01FC36AD694E7B029861B2D5EB93DA0E3E9FDA9A98F",
                ["IConnect.Payload.Wintun"] = "E5DA8447DC2C320EDC0FC52FA01885C103DE8C118481F683643CACC3220DAFCE",
                ["IConnect.Payload.Cloak"] = "8D9E4FCAC54DB8D17666B841C310FC35FF4CD2306584CF2ACA1BF7901D2C679A"
            };
            foreach (var expected in hashes)
            {
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(expected.Key)
                    ?? throw new InvalidDataException("Отсутствует " + expected.Key);
                // Convert.ToHexString produces uppercase hex, matching the uppercase expected
                // strings, so an ordinal comparison is enough.
                var actual = Convert.ToHexString(SHA256.HashData(stream));
                if (!actual.Equals(expected.Value, StringComparison.Ordinal))
                    throw new InvalidDataException("Повреждён " + expected.Key);
            }
            // A new stream is opened because the licenses stream from the size loop was read and
            // disposed there.
            using var licenses = Assembly.GetExecutingAssembly().GetManifestResourceStream("IConnect.Payload.Licenses")
                ?? throw new InvalidDataException("Отсутствует IConnect.Payload.Licenses");
            ValidateThirdPartyLicenseArchive(licenses);
        }

        // Returns true only when the current token holds the Administrators role. Under UAC, a
        // non-elevated administrator token returns false, which leads to the relaunch below.
        bool IsAdministrator()
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        // Does nothing if the AmneziaWGTunnel$iConnectRU service does not exist. Otherwise it sets
        // the service to manual start, confirms the change, and stops the service if it is
        // running. WaitForStatus throws if the service has not stopped within 15 seconds.
        void RepairRuTunnelStartup()
        {
            if (!ServiceController.GetServices().Any(item =>
                    item.ServiceName.Equals("AmneziaWGTunnel$iConnectRU", StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            Required(Run("sc.exe", "config", "AmneziaWGTunnel$iConnectRU", "start=", "demand"),
                "отключить автозапуск RU VPN");
            using var service = new ServiceController("AmneziaWGTunnel$iConnectRU");
            service.Refresh();
            if (service.StartType != ServiceStartMode.Manual)
                throw new InvalidOperationException("Автозапуск RU VPN не отключён");
            if (service.Status != ServiceControllerStatus.Stopped)
            {
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
            }
        }

        var isElevated = args.Contains("--elevated", StringComparer.OrdinalIgnoreCase);
        var isUpdate = args.Contains("--update", StringComparer.OrdinalIgnoreCase);
        // Declared outside the try so that finally can dispose the dialog and delete the temp
        // folder even when a step throws.
        string? extractDirectory = null;
        InstallProgressDialog? progress = null;
        // Handled before the elevation check and outside the try, so it needs no admin rights and
        // a failed check ends as an unhandled exception instead of a message box.
        if (args.Contains("--verify-payload", StringComparer.OrdinalIgnoreCase))
        {
            VerifyEmbeddedPayload();
            return;
        }
        try
        {
            if (!IsAdministrator())
            {
                // With UseShellExecute and the runas verb, Windows shows the UAC prompt. If the
                // user declines, Process.Start throws Win32Exception, which the catch reports.
                var elevated = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" };
                elevated.ArgumentList.Add("--elevated");
                // The prompt may elevate under an administrator's account, so the user who started
                // the installer is named here, before elevation.
                elevated.ArgumentList.Add("--user-sid");
                elevated.ArgumentList.Add(WindowsIdentity.GetCurrent().User?.Value
                    ?? throw new InvalidOperationException("Не удалось определить SID пользователя"));
                // All original arguments except --elevated are forwarded, so --update and
                // --wait-pid reach the elevated copy.
                foreach (var argument in args.Where(argument => !argument.Equals("--elevated", StringComparison.OrdinalIgnoreCase)))
                    elevated.ArgumentList.Add(argument);
                Process.Start(elevated);
                // This process exits right away without waiting for the elevated copy.
                return;
            }

            // An administrator launch without --elevated did not come through the relaunch above,
            // so it is rejected instead of installing.
            if (!isElevated)
                throw new InvalidOperationException("Некорректный запуск bootstrap");

            progress = new InstallProgressDialog(isUpdate);
            progress.ShowStatus(isUpdate ? "Подготовка обновления…" : "Подготовка установки…", 5);
            // Must run before any file is copied: with --wait-pid, the running client gets up to
            // 30 seconds to exit so its executable can be overwritten.
            WaitForUpdatedProcess(args);
            extractDirectory = ExtractPayload();
            progress.ShowStatus("Проверка компонентов…", 15);
            var source = extractDirectory;
            var appPath = Path.Combine(source, "iConnectRU.exe");
            var agentPath = Path.Combine(source, "iConnectRU.Agent.exe");
            var target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "iConnectRU");
            Directory.CreateDirectory(target);
            // AmneziaWG is installed only when its executable is missing from Program Files; an
            // existing install is left as it is.
            var awgPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AmneziaWG", "amneziawg.exe");
            if (!File.Exists(awgPath))
            {
                progress.ShowStatus("Установка сетевого компонента…", 30);
                // The temp folder is new on each run, so the one MSI written by ExtractPayload is
                // the only match; more than one match would make SingleOrDefault throw.
                var msi = Directory.EnumerateFiles(source, "amneziawg-amd64-*.msi").SingleOrDefault()
                    ?? throw new FileNotFoundException("Установщик AmneziaWG отсутствует");
                var exitCode = Run("msiexec.exe", "/i", msi, "/qn", "/norestart");
                // Exit code 3010 is the Windows Installer code for success with a reboot required,
                // so it counts as success along with 0.
                if (exitCode != 0 && exitCode != 3010)
                    throw new InvalidOperationException($"AmneziaWG не установлен, код {exitCode}");
            }
            var openVpnPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "OpenVPN", "bin", "openvpn.exe");
            if (!File.Exists(openVpnPath))
            {
                progress.ShowStatus("Установка резервного сетевого компонента…", 45);
                // The MSI name is fixed here and must match the file name used in ExtractPayload.
                var msi = Path.Combine(source, "OpenVPN-2.7.7-I001-amd64.msi");
                var exitCode = Run("msiexec.exe", "/i", msi, "/qn", "/norestart");
                if (exitCode != 0 && exitCode != 3010)
                    throw new InvalidOperationException($"OpenVPN не установлен, код {exitCode}");
            }
            progress.ShowStatus("Обновление файлов iConnectRU…", 65);
            // The agent is stopped and waited for before the copies below overwrite its
            // executable. Stop errors are ignored because a first install has no service yet.
            RunIgnoringFailure("sc.exe", "stop", "iConnectRUAgent");
            WaitForServiceExit("iConnectRUAgent", TimeSpan.FromSeconds(15));
            RepairRuTunnelStartup();
            File.Copy(appPath, Path.Combine(target, "iConnectRU.exe"), true);
            File.Copy(agentPath, Path.Combine(target, "iConnectRU.Agent.exe"), true);
            var coresDirectory = Path.Combine(target, "cores");
            Directory.CreateDirectory(coresDirectory);
            foreach (var name in new[] { "xray.exe", "wintun.dll", "ck-client.exe" })
                File.Copy(Path.Combine(source, name), Path.Combine(coresDirectory, name), true);
            ExtractThirdPartyLicenses(source, target);
            // The SID comes from the --user-sid value added before elevation. Without it, the SID
            // of the account running this process is used.
            var sidIndex = Array.FindIndex(args, argument => argument.Equals("--user-sid", StringComparison.OrdinalIgnoreCase));
            var installingUserSid = (sidIndex >= 0 && sidIndex + 1 < args.Length ? args[sidIndex + 1] : WindowsIdentity.GetCurrent().User?.Value)
                ?? throw new InvalidOperationException("Не удалось определить SID пользователя");
            // AllowedUserSid is overwritten on every install, so the latest installing user
            // replaces any earlier value.
            using (var settings = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\iConnectRU", true)!)
                settings.SetValue("AllowedUserSid", installingUserSid, RegistryValueKind.String);
            // The service is deleted and created again so its binary path and start type are
            // always reset. The 500 ms pause comes before the create is issued.
            RunIgnoringFailure("sc.exe", "delete", "iConnectRUAgent");
            Thread.Sleep(500);
            var agentServicePath = Path.Combine(target, "iConnectRU.Agent.exe");
            // sc.exe expects each option name, such as binPath=, as a separate argument from its
            // value. The path is quoted because the Program Files path contains a space.
            Required(Run("sc.exe", "create", "iConnectRUAgent", "binPath=", "\"" + agentServicePath + "\"",
                "start=", "demand", "DisplayName=", "iConnectRU Agent"), "создать службу iConnectRU Agent");
            // Must follow create, because sdset replaces the security descriptor of the newly
            // created service.
            GrantServiceControl("iConnectRUAgent", installingUserSid);
            Required(Run("sc.exe", "start", "iConnectRUAgent"), "запустить службу iConnectRU Agent");
            progress.ShowStatus("Создание ярлыков…", 85);
            var clientPath = Path.Combine(target, "iConnectRU.exe");
            CreateShortcut(clientPath);
            progress.ShowStatus("Готово. Запускаем iConnectRU…", 100);
            // The client is opened through explorer.exe instead of being started directly as a
            // child of this elevated process.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + clientPath + "\"") { UseShellExecute = true });
            // Updates finish silently, while a first install ends with an information box whose
            // text is empty.
            if (!isUpdate)
                ShowMessage("", false);
        }
        catch (Exception ex)
        {
            // The topmost progress window is closed first so it cannot cover the error box; the
            // process then exits with code 1.
            progress?.Close();
            ShowMessage(ex.Message, true);
            Environment.ExitCode = 1;
        }
        finally
        {
            progress?.Dispose();
            if (extractDirectory is not null)
                try { Directory.Delete(extractDirectory, true); } catch { }
        }
    }

    /// <summary>
    /// Writes each of the eight resources into a GUID-named folder under the temp path and returns
    /// that folder. Main and ExtractThirdPartyLicenses look the files up by these names, so any
    /// rename here must be made there too.
    /// </summary>
    internal static string ExtractPayload()
    {
        var directory = Path.Combine(Path.GetTempPath(), "iConnectRU-install-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        Extract("IConnect.Payload.App", Path.Combine(directory, "iConnectRU.exe"));
        Extract("IConnect.Payload.Agent", Path.Combine(directory, "iConnectRU.Agent.exe"));
        Extract("IConnect.Payload.AwgMsi", Path.Combine(directory, "amneziawg-amd64-3.1.0.msi"));
        Extract("IConnect.Payload.OpenVpnMsi", Path.Combine(directory, "OpenVPN-2.7.7-I001-amd64.msi"));
        Extract("IConnect.Payload.Xray", Path.Combine(directory, "xray.exe"));
        Extract("IConnect.Payload.Wintun", Path.Combine(directory, "wintun.dll"));
        Extract("IConnect.Payload.Cloak", Path.Combine(directory, "ck-client.exe"));
        Extract("IConnect.Payload.Licenses", Path.Combine(directory, "third-party-licenses.zip"));
        return directory;
    }

    /// <summary>
    /// Проверяет состав архива до его использования.
    /// </summary>
    internal static void ValidateThirdPartyLicenseArchive(Stream source)
    {
        // leaveOpen is true, so the caller keeps ownership of the stream and disposes it.
        using var archive = new ZipArchive(source, ZipArchiveMode.Read, true);
        foreach (var entry in archive.Entries)
        {
            // Backslashes are turned into slashes so both separators are checked. Rooted paths and
            // any ".." segment are rejected, since they could point outside the extraction folder.
            var path = entry.FullName.Replace('\\', '/');
            if (path.StartsWith('/') || path.Split('/').Contains("..", StringComparer.Ordinal))
                throw new InvalidDataException("Недопустимый путь в архиве лицензий: " + entry.FullName);
        }
        // If two entries normalize to the same path, ToDictionary throws ArgumentException.
        var entries = archive.Entries.ToDictionary(entry => entry.FullName.Replace('\\', '/'), entry => entry, StringComparer.Ordinal);
        foreach (var path in LicenseArchiveContract())
        {
            // Each required file must exist and be non-empty; extra entries are allowed.
            if (!entries.TryGetValue(path, out var entry) || entry.Length <= 0)
                throw new InvalidDataException("Архив лицензий не содержит " + path);
        }
    }

    /// <summary>
    /// Lists the paths that must be present in the license archive, written with forward slashes to
    /// match the normalized entry names.
    /// </summary>
    internal static string[] LicenseArchiveContract() =>
    [
        "NOTICE.txt", "CLOAK-SOURCE-OFFER.txt",
        "licenses/AMNEZIAWG-WINDOWS-MIT.txt", "licenses/APACHE-2.0.txt", "licenses/BOOST-1.0.txt",
        "licenses/FMT-MIT.txt", "licenses/GPL-2.0.txt", "licenses/GPL-3.0.txt",
        "licenses/LIBXRAY-MIT.txt", "licenses/LZ4-BSD-2-CLAUSE.txt", "licenses/MPL-2.0.txt",
        "licenses/OPENSSL-NOTICE.txt", "licenses/OPENVPN-2-NOTICE.txt",
        "licenses/WINTUN-BINARY-LICENSE.txt", "licenses/XRAY-MPL-2.0.txt"
    ];

    /// <summary>
    /// Validates the zip file on disk again, unpacks it into a uniquely named sibling folder, and
    /// then swaps that folder in for third_party. A failed extraction therefore leaves the previous
    /// third_party as it was. The finally removes the staging folder whenever the move did not
    /// happen.
    /// </summary>
    internal static void ExtractThirdPartyLicenses(string payloadDirectory, string installDirectory)
    {
        var archivePath = Path.Combine(payloadDirectory, "third-party-licenses.zip");
        using (var archive = File.OpenRead(archivePath))
            ValidateThirdPartyLicenseArchive(archive);
        var destination = Path.Combine(installDirectory, "third_party");
        var staging = destination + ".new-" + Guid.NewGuid().ToString("N");
        try
        {
            ZipFile.ExtractToDirectory(archivePath, staging);
            if (Directory.Exists(destination))
                Directory.Delete(destination, true);
            Directory.Move(staging, destination);
        }
        finally
        {
            if (Directory.Exists(staging))
                Directory.Delete(staging, true);
        }
    }

    /// <summary>
    /// CreateNew makes an existing destination file throw IOException instead of being overwritten,
    /// and a missing resource throws InvalidDataException.
    /// </summary>
    internal static void Extract(string resourceName, string destination)
    {
        using var source = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)
            ?? throw new InvalidDataException("Установщик повреждён: отсутствует " + resourceName);
        using var target = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        source.CopyTo(target);
    }

    /// <summary>
    /// Returns at once when --wait-pid is absent, and throws when its value is missing or not an
    /// integer. A process still running after 30 seconds aborts the update with a TimeoutException.
    /// </summary>
    internal static void WaitForUpdatedProcess(string[] arguments)
    {
        var pidIndex = Array.FindIndex(arguments, argument => argument.Equals("--wait-pid", StringComparison.OrdinalIgnoreCase));
        if (pidIndex < 0)
            return;
        if (pidIndex + 1 >= arguments.Length || !int.TryParse(arguments[pidIndex + 1], out var pid))
            throw new InvalidOperationException("Некорректный идентификатор обновляемого процесса");
        try
        {
            using var process = Process.GetProcessById(pid);
            if (!process.WaitForExit(30_000))
                throw new System.TimeoutException("Приложение не завершилось перед обновлением");
        }
        catch (ArgumentException)
        {
            // Процесс уже завершился.
        }
    }

    /// <summary>
    /// Starts the tool with no shell and no window, adding each argument through ArgumentList so
    /// quoting is handled per argument. It waits with no timeout and returns the exit code, leaving
    /// each caller to decide whether a nonzero code is fatal.
    /// </summary>
    internal static int Run(string executable, params string[] arguments)
    {
        var info = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in arguments)
            info.ArgumentList.Add(argument);
        using var process = Process.Start(info) ?? throw new InvalidOperationException("Не удалось запустить " + executable);
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>
    /// Discards both the exit code and any exception thrown while starting the tool.
    /// </summary>
    internal static void RunIgnoringFailure(string executable, params string[] arguments)
    {
        try { Run(executable, arguments); }
        catch { }
    }

    /// <summary>
    /// Only 0 counts as success, and the action text is inserted into the error message along with
    /// the code.
    /// </summary>
    internal static void Required(int exitCode, string action)
    {
        if (exitCode != 0)
            throw new InvalidOperationException($"Не удалось {action}, код {exitCode}");
    }

    /// <summary>
    /// Builds an SDDL descriptor in which LocalSystem and the built-in Administrators get broad
    /// rights and interactive users may query and interrogate. The installing user's SID also gets
    /// RP and WP, which for services mean start and stop. The SACL audits failed access by
    /// Everyone.
    /// </summary>
    internal static void GrantServiceControl(string serviceName, string userSid)
    {
        var dacl = "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)" +
            "(A;;CCLCSWLOCRRC;;;IU)(A;;RPWP;;;" + userSid + ")" +
            "S:(AU;FA;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;WD)";
        // sdset replaces the whole descriptor, so any right not listed above is removed from the
        // service.
        Required(Run("sc.exe", "sdset", serviceName, dacl), "разрешить запуск и остановку службы iConnectRU");
    }

    /// <summary>
    /// Runs sc.exe query every 250 ms and returns as soon as it exits with a nonzero code. When the
    /// timeout passes, it also returns silently, with no error either way.
    /// </summary>
    internal static void WaitForServiceExit(string name, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (Run("sc.exe", "query", name) != 0)
                return;
            Thread.Sleep(250);
        }
    }

    /// <summary>
    /// Creates or overwrites iConnectRU.lnk on the desktop of the account this process runs as. It
    /// uses the WScript.Shell COM object, late-bound through dynamic, and sets the working
    /// directory to the install folder.
    /// </summary>
    internal static void CreateShortcut(string appPath)
    {
        var desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "iConnectRU.lnk");
        var type = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows Script Host недоступен");
        dynamic shell = Activator.CreateInstance(type)!;
        var shortcut = shell.CreateShortcut(desktop);
        shortcut.TargetPath = appPath;
        shortcut.WorkingDirectory = Path.GetDirectoryName(appPath)!;
        shortcut.Description = "Семейный VPN iConnectRU";
        shortcut.Save();
    }

    /// <summary>
    /// Shows an OK-only box with no owner window; the error flag only chooses between the error and
    /// the information icon.
    /// </summary>
    internal static void ShowMessage(string text, bool error)
    {
        const uint MB_OK = 0x00000000;
        const uint MB_ICONERROR = 0x00000010;
        const uint MB_ICONINFORMATION = 0x00000040;
        NativeMethods.MessageBox(0, text, "iConnectRU", MB_OK | (error ? MB_ICONERROR : MB_ICONINFORMATION));
    }
}
