/*
 * Finds the 32-bit bridge executable and its vendor component, checks the prerequisites, and
 * stages a working copy in a locked-down runtime folder before launch. Resolve checks for a known
 * SHA-256 for the version, .NET Framework 4.8 and the installed executable, and optionally hashes
 * the component, then builds a BridgeInstallation with source and runtime paths. Prepare, or
 * PrepareForLaunch, takes that result and works under a lock. It checks the state folder's
 * ownership, ACL protection and reparse points, sets an untrusted folder aside, creates the
 * folders closed and checks them again. It then prunes stray files, copies changed ones and
 * finally hashes the staged component. On non-Windows hosts the trust and closure checks always
 * pass, so only copying and hashing apply.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Valvatra.Pos.Agent.Contract;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor.Bridge;

/// <summary>Ubica el satélite de 32 bits y su componente oficial sin darle trabajo al cliente.</summary>
public sealed class PriroNorBridgeLocator(
    PaymentTerminalOptions.SatelliteOptions options,
    string contentRoot,
    ILogger logger,
    Func<bool>? hasNetFramework48 = null)
{
    /// <summary>
    /// Registry Release values at or above this count as .NET Framework 4.8 or later in
    /// HasNetFramework48.
    /// </summary>
    private const int NetFramework48Release = 528040;
    /// <summary>
    /// Any Allow rule granting one of these bits to an untrusted SID makes an entry untrusted.
    /// CreateFiles shares its bit with WriteData, so plain file writes are covered, and so are
    /// permission and ownership changes.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private const FileSystemRights WriteRights = FileSystemRights.CreateFiles
        | FileSystemRights.AppendData
        | FileSystemRights.WriteExtendedAttributes
        | FileSystemRights.DeleteSubdirectoriesAndFiles
        | FileSystemRights.WriteAttributes
        | FileSystemRights.Delete
        | FileSystemRights.ChangePermissions
        | FileSystemRights.TakeOwnership;
    /// <summary>
    /// Injectable for tests; by default the check reads the registry.
    /// </summary>
    private readonly Func<bool> _hasNetFramework48 = hasNetFramework48 ?? HasNetFramework48;
    /// <summary>
    /// Serializes Prepare calls on this instance so quarantine, creation and copying never
    /// interleave; it does not coordinate other processes.
    /// </summary>
    private readonly object _stageGate = new();

    /// <summary>Última oportunidad de cambiar el árbol confiable, para probar la carrera.</summary>
    internal Action? BeforeCreateForTests { get; init; }

    /// <summary>
    /// A configured directory is returned as is, with no version segment; otherwise version "2.1"
    /// maps to &lt;app base&gt;/prironor/2.1.
    /// </summary>
    public string InstallDirectory(string version)
    {
        if (!string.IsNullOrWhiteSpace(options.InstallDirectory))
        {
            return options.InstallDirectory;
        }
        return Path.Combine(AppContext.BaseDirectory, "prironor", version);
    }

    /// <summary>Carpeta donde el agente prepara la copia de trabajo con permisos cerrados.</summary>
    public string RuntimeDirectory(string version)
    {
        if (!string.IsNullOrWhiteSpace(options.RuntimeDirectory))
        {
            return options.RuntimeDirectory;
        }
        // Without an override, each version gets its own folder under <state root>/prironor.
        // Prepare relies on this layout to treat that shared "prironor" folder as the tree to
        // trust.
        return Path.Combine(AgentPaths.StateRoot(contentRoot), "prironor", version);
    }

    /// <summary>Realiza la localización rápida; la prueba real va después de la copia.</summary>
    public (BridgeInstallation? Installation, string Problem) Resolve(string version, bool requireComponent)
    {
        // A version missing from the manifest is rejected before any disk access.
        var expected = PriroNorComponentManifest.ExpectedSha256(version);
        if (expected is null)
        {
            return (null, $"La versión {version} de Prironor no opera con el componente oficial.");
        }
        if (!_hasNetFramework48())
        {
            return (null, "Esta caja necesita .NET Framework 4.8 para cobrar con Prironor.");
        }
        var directory = InstallDirectory(version);
        var executable = Path.Combine(directory, "Valvatra.Pos.Agent.PriroNorBridge.exe");
        // A missing executable yields the same user-facing message as a bad component hash; only
        // the log tells them apart.
        if (!File.Exists(executable))
        {
            logger.LogWarning("[PRIRONOR-BRIDGE] No se encontró el satélite en {Directory}.", directory);
            return (null, BridgeHost.ComponentRejectedMessage);
        }
        // The component is looked up in the install folder unless a path is configured.
        var component = string.IsNullOrWhiteSpace(options.ComponentPath)
            ? Path.Combine(directory, "GardeLix.dll")
            : options.ComponentPath;
        // When the component is not required, it is not hashed here at all.
        if (requireComponent && !Matches(component, expected))
        {
            logger.LogWarning("[PRIRONOR-BRIDGE] La librería oficial falta o su huella no coincide con la publicada ({Path}).", component);
            return (null, BridgeHost.ComponentRejectedMessage);
        }
        var runtime = RuntimeDirectory(version);
        // The staged executable and component always live in the runtime folder, even if the
        // source component comes from an override path. A null Problem means success.
        return (new BridgeInstallation(
            directory,
            component,
            runtime,
            Path.Combine(runtime, "Valvatra.Pos.Agent.PriroNorBridge.exe"),
            Path.Combine(runtime, "GardeLix.dll"),
            expected,
            requireComponent), null);
    }

    /// <summary>Prepara, prueba y entrega el satélite como un único paso confiable.</summary>
    public bool PrepareForLaunch(BridgeInstallation installation)
    {
        // True only when Prepare returned no user-facing message.
        return Prepare(installation) is null;
    }

    /// <summary>
    /// Returns null on success, otherwise the message to show. Expects a BridgeInstallation
    /// produced by Resolve.
    /// </summary>
    public string? Prepare(BridgeInstallation installation)
    {
        // Set only after pruning succeeds, so the outer catch knows whether an older staged
        // executable may still be launched.
        var copied = false;
        try
        {
            lock (_stageGate)
            {
                // With the default layout the trusted tree is the parent folder: for runtime
                // <state>/prironor/2.1 it is <state>/prironor, which covers sibling versions. With
                // a configured runtime folder, only that folder is checked.
                var state = string.IsNullOrWhiteSpace(options.RuntimeDirectory)
                    ? Path.GetDirectoryName(installation.RuntimeDirectory) ?? installation.RuntimeDirectory
                    : installation.RuntimeDirectory;
                // Missing folders pass these checks, so a first run skips quarantine and goes
                // straight to creation.
                if (!IsTrustedTree(state) || !IsClosed(state) || !IsClosed(installation.RuntimeDirectory))
                {
                    // Un árbol con otro dueño, permisos abiertos o enlaces no se repara en su
                    // lugar: se aparta entero y a continuación se crea uno nuevo y cerrado.
                    logger.LogWarning("[PRIRONOR-BRIDGE] La carpeta del satélite no es confiable (dueño, permisos o enlaces ajenos); se rehace.");
                    if (!TryQuarantine(state))
                    {
                        return "No se pudo preparar el satélite de Prironor en esta caja; se reintentará.";
                    }
                }

                // Runs between the trust check and creation, letting tests create the folder under
                // another account at that moment.
                BeforeCreateForTests?.Invoke();
                // CreateClosed does nothing for a folder that already exists, which is why trust
                // is checked again right after.
                if (state != installation.RuntimeDirectory)
                {
                    CreateClosed(state);
                }
                else if (Path.GetDirectoryName(installation.RuntimeDirectory) is { } parent)
                {
                    // Ensures the parent exists before the runtime folder is created closed; this
                    // parent keeps default permissions.
                    Directory.CreateDirectory(parent);
                }
                CreateClosed(installation.RuntimeDirectory);
                // Catches a folder that appeared between the first check and creation, since such
                // a folder kept whatever ownership and ACL it was made with.
                if (!IsTrustedTree(state) || !IsClosed(state) || !IsClosed(installation.RuntimeDirectory))
                {
                    logger.LogError("[PRIRONOR-BRIDGE] Otra cuenta creó la carpeta del satélite mientras se preparaba; no se lanza.");
                    return "No se pudo preparar el satélite de Prironor en esta caja; se reintentará.";
                }
                // ClosedSecurity is applied again even to folders that already existed. The state
                // folder is skipped when it is the runtime folder itself, and &= still runs the
                // second call when the first fails.
                var closed = state == installation.RuntimeDirectory || RestrictToAdministrators(state);
                closed &= RestrictToAdministrators(installation.RuntimeDirectory);
                // Failing to apply the ACL only stops the launch when running as LocalSystem;
                // under any other account preparation continues.
                if (!closed && OperatingSystem.IsWindows() && WindowsIdentity.GetCurrent().IsSystem)
                {
                    logger.LogError("[PRIRONOR-BRIDGE] No se pudo cerrar la carpeta del satélite; no se lanza.");
                    return "No se pudo preparar el satélite de Prironor en esta caja; se reintentará.";
                }
                // Ownership changes can fail silently inside RestrictToAdministrators, so the
                // whole tree is walked once more.
                if (!IsTrustedTree(state))
                {
                    logger.LogError("[PRIRONOR-BRIDGE] La carpeta del satélite sigue sin ser confiable después de cerrarla; no se lanza.");
                    return "No se pudo preparar el satélite de Prironor en esta caja; se reintentará.";
                }

                // Library log files under a top-level CPLog folder in the source are neither
                // copied nor counted as expected.
                var files = Directory.EnumerateFiles(installation.SourceDirectory, "*", SearchOption.AllDirectories)
                    .Select(file => (File: file, Relative: Path.GetRelativePath(installation.SourceDirectory, file)))
                    .Where(file => !IsLibraryLog(file.Relative))
                    .ToList();
                // Compared case-insensitively. Because ComponentPath sits directly in the runtime
                // folder, the added entry is just "GardeLix.dll", so a staged component survives
                // pruning even when it is not copied this time.
                var expected = new HashSet<string>(files.Select(file => file.Relative), StringComparer.OrdinalIgnoreCase)
                {
                    Path.GetRelativePath(installation.RuntimeDirectory, installation.ComponentPath),
                };
                // La copia de trabajo se revisa y se actualiza sin borrarla entera: la librería
                // oficial suelta además archivos de registro. Lo que no figura en el origen ni es
                // el componente oficial se quita; los registros de la librería, no.
                bool removed;
                try
                {
                    // An enumeration failure is handled like a failed deletion: preparation stops
                    // before anything is copied.
                    removed = RemoveUnexpectedFiles(installation.RuntimeDirectory, expected);
                }
                catch (Exception inner) when (inner is IOException or UnauthorizedAccessException)
                {
                    logger.LogError(inner, "[PRIRONOR-BRIDGE] No se pudo revisar la copia de trabajo del satélite; no se lanza.");
                    removed = false;
                }
                if (!removed)
                {
                    return "No se pudo preparar el satélite de Prironor en esta caja; se reintentará.";
                }
                // Con la copia ya corregida no se arruina una caja: el ejecutable anterior sigue
                // funcionando y esto se reintenta en el ciclo siguiente.
                copied = true;
                // An I/O error here leaves the earlier files copied and goes to the outer catch,
                // where copied is already true.
                foreach (var file in files)
                {
                    CopyIfDifferent(file.File, Path.Combine(installation.RuntimeDirectory, file.Relative));
                }
                // When the component is not required, any existing staged copy is left untouched.
                if (installation.RequiresComponent)
                {
                    CopyIfDifferent(installation.ComponentSourcePath, installation.ComponentPath);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogError(exception, "[PRIRONOR-BRIDGE] No se pudo preparar la copia de trabajo del satélite.");
            // Si la copia ya estaba revisada y el ejecutable anterior sigue puesto, decide la
            // huella del componente: si pasa se lanza con la copia vieja y el cambio pendiente
            // se reintenta en el ciclo siguiente. Sin ejecutable no hay nada que lanzar.
            if (!copied || !File.Exists(installation.ExecutablePath))
            {
                return "No se pudo preparar el satélite de Prironor en esta caja; se reintentará.";
            }
        }
        // The staged copy is hashed, not the source, so any difference between the two after
        // copying is still caught.
        if (installation.RequiresComponent && !Matches(installation.ComponentPath, installation.ExpectedSha256))
        {
            return BridgeHost.ComponentRejectedMessage;
        }
        return null;
    }

    /// <summary>
    /// Iterative depth-first walk over every folder and file. Each folder is checked before its
    /// children are listed, so a junction is rejected rather than followed. A missing root or a
    /// non-Windows host counts as trusted, and any I/O or access error counts as untrusted.
    /// </summary>
    private bool IsTrustedTree(string root)
    {
        if (!OperatingSystem.IsWindows() || !Directory.Exists(root))
        {
            return true;
        }
        try
        {
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                var directory = pending.Pop();
                if (!IsTrustedEntry(new DirectoryInfo(directory)))
                {
                    return false;
                }
                foreach (var file in Directory.EnumerateFiles(directory))
                {
                    if (!IsTrustedEntry(new FileInfo(file)))
                    {
                        return false;
                    }
                }
                foreach (var child in Directory.EnumerateDirectories(directory))
                {
                    pending.Push(child);
                }
            }
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(exception, "[PRIRONOR-BRIDGE] No se pudo revisar la carpeta del satélite.");
            return false;
        }
    }

    /// <summary>
    /// Only checks that inherited rules are blocked; the explicit rules themselves are judged by
    /// IsTrustedEntry. A missing folder counts as closed.
    /// </summary>
    private static bool IsClosed(string directory)
    {
        return !OperatingSystem.IsWindows()
            || !Directory.Exists(directory)
            || new DirectoryInfo(directory).GetAccessControl().AreAccessRulesProtected;
    }

    /// <summary>
    /// Rejects reparse points and entries owned by an untrusted SID. It also rejects explicit Allow
    /// rules that give write bits to an untrusted SID. Inherited rules and Deny rules are not
    /// examined here.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool IsTrustedEntry(FileSystemInfo entry)
    {
        if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            return false;
        }
        FileSystemSecurity security = entry is DirectoryInfo directory
            ? directory.GetAccessControl()
            : ((FileInfo)entry).GetAccessControl();
        if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner
            || !IsTrustedSid(owner))
        {
            return false;
        }
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, false, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType == AccessControlType.Allow
                && (rule.FileSystemRights & WriteRights) != 0
                && !IsTrustedSid((SecurityIdentifier)rule.IdentityReference))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Trusted means LocalSystem, the built-in Administrators group, or the account this process
    /// runs as.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool IsTrustedSid(SecurityIdentifier sid)
    {
        return sid.IsWellKnown(WellKnownSidType.LocalSystemSid)
            || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
            || sid == WindowsIdentity.GetCurrent().User;
    }

    // Mover basta aunque no se pueda borrar: la carpeta no confiable se aparta entera y no se
    // limpia archivo por archivo antes de dejarla a un lado.
    private bool TryQuarantine(string root)
    {
        // The trailing separator is trimmed so the suffix extends the folder name instead of
        // naming a child. For example, C:\state\prironor becomes C:\state\prironor.untrusted-<32
        // hex digits>, and it is never deleted.
        var stale = $"{Path.TrimEndingDirectorySeparator(root)}.untrusted-{Guid.NewGuid():n}";
        try
        {
            Directory.Move(root, stale);
            logger.LogWarning("[PRIRONOR-BRIDGE] La carpeta del satélite no confiable se apartó en {Quarantine}.", stale);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogError(exception, "[PRIRONOR-BRIDGE] No se pudo apartar la carpeta del satélite no confiable; no se lanza.");
            return false;
        }
    }

    /// <summary>
    /// True only when the first path segment is CPLog, in any case. For "CPLog\a.txt" the separator
    /// index is 5, so it is true; "sub\CPLog\a.txt" and a bare file named "CPLog" are false.
    /// </summary>
    private static bool IsLibraryLog(string relative)
    {
        var separator = relative.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]);
        return separator > 0 && relative[..separator].Equals("CPLog", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blocks inheritance from the parent. It grants full control to SYSTEM, Administrators and the
    /// current account and read/execute to Users, and every grant inherits to subfolders and files.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static DirectorySecurity ClosedSecurity()
    {
        const InheritanceFlags inheritance = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            FileSystemRights.FullControl,
            inheritance,
            PropagationFlags.None,
            AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            FileSystemRights.FullControl,
            inheritance,
            PropagationFlags.None,
            AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            FileSystemRights.ReadAndExecute,
            inheritance,
            PropagationFlags.None,
            AccessControlType.Allow));
        if (WindowsIdentity.GetCurrent().User is { } runAsSid)
        {
            security.AddAccessRule(new FileSystemAccessRule(
                runAsSid,
                FileSystemRights.FullControl,
                inheritance,
                PropagationFlags.None,
                AccessControlType.Allow));
        }
        return security;
    }

    /// <summary>
    /// On Windows the ACL is applied as the folder is created, so it never exists with inherited
    /// permissions.
    /// </summary>
    private static void CreateClosed(string directory)
    {
        if (Directory.Exists(directory))
        {
            return;
        }
        if (OperatingSystem.IsWindows())
        {
            new DirectoryInfo(directory).Create(ClosedSecurity());
            return;
        }
        Directory.CreateDirectory(directory);
    }

    /// <summary>
    /// The ACL and the owner are set in two separate calls. Only the ACL result is returned; an
    /// owner failure is just logged and left for the later IsTrustedTree check.
    /// </summary>
    private bool RestrictToAdministrators(string directory)
    {
        if (!OperatingSystem.IsWindows())
        {
            return true;
        }
        var restricted = true;
        try
        {
            new DirectoryInfo(directory).SetAccessControl(ClosedSecurity());
        }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException or IOException or InvalidOperationException)
        {
            logger.LogError(exception, "[PRIRONOR-BRIDGE] No se pudo restringir la carpeta del satélite a SYSTEM y Administradores.");
            restricted = false;
        }
        try
        {
            var owner = new DirectorySecurity();
            owner.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            new DirectoryInfo(directory).SetAccessControl(owner);
        }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException or IOException or InvalidOperationException)
        {
            logger.LogError(exception, "[PRIRONOR-BRIDGE] No se pudo dejar a Administradores como dueño de la carpeta del satélite.");
        }
        return restricted;
    }

    /// <summary>
    /// Keeps going after a failed deletion and returns false if any file stayed. Empty folders are
    /// not removed.
    /// </summary>
    private bool RemoveUnexpectedFiles(string directory, IReadOnlySet<string> expected)
    {
        var complete = true;
        foreach (var path in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(directory, path);
            if (IsLibraryLog(relative) || expected.Contains(relative))
            {
                continue;
            }
            try
            {
                File.Delete(path);
                logger.LogWarning("[PRIRONOR-BRIDGE] Se quitó de la carpeta del satélite un archivo que no es suyo: {File}.", relative);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                logger.LogError(exception, "[PRIRONOR-BRIDGE] No se pudo quitar de la carpeta del satélite el archivo {File}.", relative);
                complete = false;
            }
        }
        return complete;
    }

    /// <summary>
    /// The hash comparison runs only when length and write time already match, thanks to
    /// short-circuiting. The source write time is copied onto the destination so the next cycle can
    /// match without rewriting.
    /// </summary>
    private static void CopyIfDifferent(string from, string to)
    {
        var source = new FileInfo(from);
        var destination = new FileInfo(to);
        if (destination.Exists
            && destination.Length == source.Length
            && destination.LastWriteTimeUtc == source.LastWriteTimeUtc
            && SameContent(from, to))
        {
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        // Sobrescritura directa, archivo por archivo: el componente oficial deja sus registros
        // dentro de la carpeta (CPLog), así que no se borra entera. Un corte a mitad deja lo ya
        // copiado y se completa en el siguiente ciclo, donde la comparación por contenido evita
        // volver a escribir lo que ya quedó.
        File.Delete(to);
        File.Copy(from, to);
        File.SetLastWriteTimeUtc(to, source.LastWriteTimeUtc);
    }

    /// <summary>
    /// The destination is opened with sharing that tolerates another handle writing or deleting it,
    /// so such a handle does not make the comparison throw.
    /// </summary>
    private static bool SameContent(string a, string b)
    {
        using var first = File.OpenRead(a);
        using var second = File.Open(b, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return SHA256.HashData(first).AsSpan().SequenceEqual(SHA256.HashData(second));
    }

    /// <summary>
    /// Convert.ToHexString gives uppercase hex, so the case-insensitive comparison accepts a
    /// manifest hash in either case. A missing file never matches.
    /// </summary>
    internal static bool Matches(string path, string expectedSha256)
    {
        if (!File.Exists(path))
        {
            return false;
        }
        using var input = File.OpenRead(path);
        var actual = Convert.ToHexString(SHA256.HashData(input));
        return string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns false on non-Windows hosts, when the key is missing, or when Release is not an
    /// integer.
    /// </summary>
    private static bool HasNetFramework48()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }
        using var key = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");
        return key?.GetValue("Release") is int release && release >= NetFramework48Release;
    }
}
