/*
 * Tests of the launcher window: registration and first opening, the game settings dialog, the
 * library list with search, filter and play history, and page navigation in the shop. The
 * launcher's per-user settings live in the registry under Settings, and tests write values there
 * before opening the window to control what it shows. Each test runs inside Host.Ui, and modal
 * dialogs are handled by Host.Answer handlers queued before the call that opens them.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using PelneNor.Distribution;
using Xunit;

public class LauncherTests
{
    /// <summary>
    /// Registry key of the launcher's own settings: the player name, the last play time and the
    /// total seconds played.
    /// </summary>
    const string Settings = @"HKEY_CURRENT_USER\Software\SelroRel Studios\PelneNor\Launcher";

    [Fact]
    public void StartRegistersAndOpensTheWindow()
    {
        Host.Ui(() =>
        {
            Assert.NotNull(Host.Server);
            AccountLogin.SignOut();
            // Register writes the launcher program, a start-menu shortcut and the uninstall key
            // checked below.
            Store.Register(Store.Installed());
            Assert.True(File.Exists(Store.App));
            Assert.Contains("TargetPath=" + Store.App, File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "SelroRel - Launcher.lnk")));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Store.UninstallKey)) Assert.Equal(Store.Root, key.GetValue("InstallLocation"));
            using (Launcher launcher = Host.Open())
            {
                Assert.True(launcher.IsHandleCreated);
                Assert.Equal("KONTO", Host.Field<Button[]>(launcher, "tabs")[2].Text);
                // With no one signed in, the window opens on page 2, the index of the Konto tab.
                Assert.Equal(2, Host.Field<int>(launcher, "page"));
                Assert.Equal(1800, Host.Field<PictureBox>(launcher, "cover").Image.Width);
                Assert.NotNull(Host.Field<PictureBox>(launcher, "truck").Image);
                Assert.NotNull(Host.Field<Bitmap>(launcher, "catalogLogo"));
                // Each gallery image must be 16:9: for 1920 by 1080, 1920 × 9 and 1080 × 16 are
                // both 17280.
                Assert.All(Host.Field<Image[]>(launcher, "galleryImages"), image => Assert.Equal(image.Width * 9, image.Height * 16));
            }
        });
    }

    [Fact]
    public void GameSettingsCheckAndKeepThePlayerName()
    {
        Host.Ui(() =>
        {
            // The old name is preset so that a refused entry can be seen leaving it unchanged.
            Registry.SetValue(Settings, "PlayerName", "Alt");
            using (Launcher launcher = Host.Open())
            {
                object refused = null;
                // The first name is refused, and its message box handler records the still-stored
                // value; the dialog then reappears, and the padded name is saved trimmed.
                Host.Answer(
                    dialog => { dialog.Controls.OfType<TextBox>().Single().Text = "<Max>"; Host.Click(dialog, "Speichern"); },
                    box => { refused = Registry.GetValue(Settings, "PlayerName", null); box.Close(); },
                    dialog => { dialog.Controls.OfType<TextBox>().Single().Text = "  Max Muster "; Host.Click(dialog, "Speichern"); });
                // GameSettings blocks in its modal dialogs while Answer's timer handles them.
                Host.Call(launcher, "GameSettings");
                Assert.Equal("Alt", refused);
                Assert.Equal("Max Muster", Registry.GetValue(Settings, "PlayerName", null));
            }
        });
    }

    [Fact]
    public void LibraryListSearchFilterAndPlayHistory()
    {
        Host.Ui(() =>
        {
            // The game starts uninstalled; Own then buys it for hanna, so the library lists it
            // before any install.
            Host.Uninstall();
            Host.Own("hanna");
            Host.Publish("0.16.0", Host.Game);
            Registry.SetValue(Settings, "LastUtc", new DateTime(2026, 5, 1, 12, 30, 0, DateTimeKind.Utc).Ticks, RegistryValueKind.QWord);
            // 3660 seconds are 61 minutes, shown below as 1 Std. 1 Min.
            Registry.SetValue(Settings, "Seconds", 3660L, RegistryValueKind.QWord);
            using (Launcher launcher = Host.Open())
            {
                ListView games = Host.Field<ListView>(launcher, "games");
                TextBox search = Host.Field<TextBox>(launcher, "search");
                Assert.Equal("PelneNor", games.Items.Cast<ListViewItem>().Single().Text);
                search.Text = "xyz";
                Assert.Empty(games.Items);
                Assert.Equal("Kein passendes Spiel.", Host.Field<Label>(launcher, "noMatches").Text);
                // Leading spaces are ignored and matching ignores case: nenor matches the neNor
                // inside PelneNor.
                search.Text = "  nenor";
                Assert.Single(games.Items);
                // The filter icon shows only installed games, so the list empties until the
                // placeholder install and a new search text make it reappear.
                Host.Field<Button>(launcher, "filterIcon").PerformClick();
                Assert.Empty(games.Items);
                Host.Install("0.16.0");
                search.Text = "Pelne";
                Assert.Single(games.Items);
                // The stored UTC ticks are shown as day.month.year hours:minutes.
                Assert.Equal("01.05.2026 12:30", Host.Field<Label>(launcher, "lastValue").Text);
                Assert.Equal("1 Std. 1 Min.", Host.Field<Label>(launcher, "timeValue").Text);
            }
            Host.Uninstall();
        });
    }

    [Fact]
    public void ShopCatalogProductGalleryAndHistory()
    {
        Host.Ui(() =>
        {
            AccountLogin.SignOut();
            using (Launcher launcher = Host.Open())
            {
                Host.Field<Button[]>(launcher, "tabs")[1].PerformClick();
                Assert.True(Host.Field<Panel>(launcher, "catalog").Visible);
                Host.Field<Button>(launcher, "openProduct").PerformClick();
                Assert.Equal(3, Host.Field<int>(launcher, "page"));
                Assert.True(Host.Field<Panel>(launcher, "product").Visible);
                // Going back from the first image wraps round to the last, 4 of 4.
                Host.Field<Button>(launcher, "previousImage").PerformClick();
                Assert.Equal("Forst-Pickup    ·    4 / 4", Host.Field<Label>(launcher, "shotCaption").Text);
                Host.Field<Button>(launcher, "nextImage").PerformClick();
                Host.Field<Button[]>(launcher, "thumbs")[1].PerformClick();
                // Next wraps back to the first image, then thumbnail 1 selects the second, 2 of 4.
                Assert.Equal("Waldstraße    ·    2 / 4", Host.Field<Label>(launcher, "shotCaption").Text);
                // History so far runs page 2 at opening, the shop page 1, then the product page 3,
                // so forward is disabled at the newest entry.
                Button back = Host.Field<Button>(launcher, "navBack"), forward = Host.Field<Button>(launcher, "navForward");
                Assert.False(forward.Enabled);
                back.PerformClick();
                Assert.Equal(1, Host.Field<int>(launcher, "page"));
                back.PerformClick();
                Assert.Equal(2, Host.Field<int>(launcher, "page"));
                forward.PerformClick();
                forward.PerformClick();
                Assert.Equal(3, Host.Field<int>(launcher, "page"));
                back.PerformClick();
                // After going back to page 1, opening another tab starts a new entry and drops the
                // forward history, so forward is disabled again.
                Host.Field<Button[]>(launcher, "tabs")[0].PerformClick();
                Assert.False(forward.Enabled);
            }
        });
    }
}
