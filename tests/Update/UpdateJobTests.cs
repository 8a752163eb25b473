using System.IO.Abstractions;
using Ellera.FieldComponentLibrary.Abstractions.Enumerations;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Tests.Common;
using Ellera.Platform.FieldManagement.OnSite.Tests.FieldController;
using Microsoft.Extensions.DependencyInjection;
using Moq;
using Newtonsoft.Json.Linq;

namespace Ellera.Platform.FieldManagement.OnSite.Tests.Update;

/// <summary>
/// Joins the test collection named by Monitor.WindowsStandIns.Name, whose fixture supplies the
/// cloud parameter.
/// </summary>
[Collection(Monitor.WindowsStandIns.Name)]
public class UpdateJobTests(CloudStandIn cloud)
{
    /// <summary>
    /// Registry path under which installed programs are listed; tests build device registry keys
    /// beneath it.
    /// </summary>
    internal static string Uninstall => @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    [Fact]
    public async Task A_newer_component_is_downloaded_checked_and_refused_under_the_lock_a_future_one_only_downloaded_and_an_action_due_fetches_ActionMan()
    {
        var folder = CloudJobTests.NewDevice(cloud.ConfigurationUrl, new JObject
        {
            [Uninstall + @"\{6B0F3A52-6E1B-4C8E-9B2D-0A7C5E4F3D21}"] = new JObject
            {
                ["DisplayName"] = "Fabrikam Field Recovery Agent", ["DisplayVersion"] = "1.0.0.0", ["Publisher"] = "Contoso Software Pty Ltd"
            }
        });

        var checkedFiles = new List<(string Name, bool Existed, string Lock)>();
        var verifier = new Mock<ISignatureVerifier>();
        // The lock file is read inside the callback, so the record shows which lock was held
        // during the check. Single() fails if the device folder holds no lockfile.json or more
        // than one.
        verifier.Setup(v => v.IsSignatureValid(It.IsAny<IFileInfo>(), false, false, It.IsAny<string?>()))
            .Callback((IFileInfo file, bool _, bool _, string? _) => checkedFiles.Add((file.Name, file.Exists,
                File.ReadAllText(Directory.GetFiles(folder, "lockfile.json", SearchOption.AllDirectories).Single()))))
            .Returns(false);
        using var host = RegistrationTests.BuildHost(folder, configure: services => services.AddSingleton(verifier.Object));
        // The configuration has to be downloaded before UpdateAsync, which reads it.
        await host.Services.GetRequiredService<IFieldConfigurationManager>().DownloadAsync(CancellationToken.None);

        await host.Services.GetRequiredService<IUpdateManager>().UpdateAsync(CancellationToken.None);

        var (name, existed, lockWhileChecked) = Assert.Single(checkedFiles);
        Assert.True(existed);
        Assert.EndsWith(".msi", name);
        Assert.Contains("fieldController", lockWhileChecked);
        // The recovery agent can take the lock again, so the refused install did not leave the
        // controller's lock behind.
        Assert.True(await host.Services.GetRequiredService<ILockFileManager>().CanBeLockedAsync(WindowsService.FieldRecoveryAgent));
        var downloadsFolder = Directory.GetDirectories(folder, "Downloads", SearchOption.AllDirectories).Single();
        // Each downloaded file is expected in a Code/Version folder. The relative folders are
        // sorted so the comparison does not depend on download order.
        Assert.Equal([Path.Combine("ActionMan", "1.0.0.0"), Path.Combine("BestPracticeFieldRecoveryAgent", "2.1.0.0")],
            Directory.GetFiles(downloadsFolder, "*", SearchOption.AllDirectories).Select(file => Path.GetRelativePath(downloadsFolder, Path.GetDirectoryName(file)!)).Order());
    }
}
