/*
 * Tests of the account features: browser sign-in and sign-out, the Konto checks in the launcher
 * window, buying, code redemption, the licence check on play, the friends window and the account
 * key. Sign-in is driven by setting SELROREL_USER before AccountLogin.Login, and sign-in state,
 * server balances and files persist between tests, so each test first sets the user it needs.
 * Window tests run inside Host.Ui on the single window thread and drive the launcher's private
 * async methods through Host.Call and Host.Pump.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelneNor.Distribution;
using Xunit;

public class AccountTests
{
    [Fact]
    public async Task SignInThroughTheBrowserAndSignOut()
    {
        // Sign-in state carries over from earlier tests, so this starts signed out; otherwise the
        // later SignedIn check would prove nothing.
        AccountLogin.SignOut();
        await Host.SignIn("anna");
        Assert.True(AccountLogin.SignedIn);
        // Once signed in, the bearer token is expected to be exactly 48 characters long.
        Assert.Equal(48, (await AccountLogin.Bearer()).Length);
        Assert.NotNull(await Membership.Request("account", null));
        AccountLogin.SignOut();
        Assert.False(AccountLogin.SignedIn);
        // After sign-out, Bearer fails with an IOException telling the user to sign in on the
        // Konto tab first.
        var error = await Assert.ThrowsAsync<IOException>(() => AccountLogin.Bearer());
        Assert.Equal("Bitte zuerst im Reiter Konto anmelden.", error.Message);
    }

    [Fact]
    public void CheckOfAnAccountWithoutTheGame()
    {
        Host.Ui(() =>
        {
            // Pump keeps the window messages flowing while the sign-in task runs, which a plain
            // blocking wait on this thread would not.
            Host.Pump(Host.SignIn("ida"));
            using (Launcher launcher = Host.Open())
            {
                // ida has bought nothing, so the launcher offers buying or redeeming a key and
                // shows the discover button.
                Assert.Equal("Zum Spielen PelneNor kaufen oder einen Produkt-Key einlösen.", Host.Field<Label>(launcher, "state").Text);
                Assert.True(Host.Field<Button>(launcher, "discover").Visible);
            }
        });
    }

    [Fact]
    public void BuyIsUnpaidUntilTheAccountHasBalance()
    {
        Host.Ui(() =>
        {
            Host.Pump(Host.SignIn("jonas"));
            Host.Publish("0.16.0", Host.Game);
            using (Launcher launcher = Host.Open())
            {
                Label state = Host.Field<Label>(launcher, "state");
                // Answer handles the next modal window, here the purchase confirmation, which is
                // cancelled, so the state text stays unchanged.
                Host.Answer(confirm => Host.Click(confirm, "Abbrechen"));
                Host.Pump((Task)Host.Call(launcher, "Commerce"));
                Assert.Equal("Zum Spielen PelneNor kaufen oder einen Produkt-Key einlösen.", state.Text);
                Host.Answer(confirm => Host.Click(confirm, "Zahlungspflichtig kaufen"));
                Host.Pump((Task)Host.Call(launcher, "Commerce"));
                // The purchase is confirmed but the new account has no balance, so the payment is
                // refused.
                Assert.Equal("Zahlung nicht bestätigt: Dein Guthaben reicht nicht aus.", state.Text);
                Host.Server.Credit("jonas", 1000);
                Host.Answer(confirm => Host.Click(confirm, "Zahlungspflichtig kaufen"));
                Host.Pump((Task)Host.Call(launcher, "Commerce"));
                Assert.StartsWith("Kauf abgeschlossen. Bestellnummer SR-", state.Text);
                // Credit is counted in cents: 1000 minus the 899 the game costs (the amount
                // Host.Own credits for the same buy) leaves 101, shown as 1,01 €.
                Assert.Equal("1,01 € Guthaben", Host.Field<Label>(launcher, "balance").Text);
                Assert.Equal("Installieren", Host.Field<Button>(launcher, "action").Text);
            }
        });
    }

    [Fact]
    public void RedeemRefusesEveryCode()
    {
        Host.Ui(() =>
        {
            Host.Pump(Host.SignIn("klara"));
            using (Launcher launcher = Host.Open())
            {
                // Tab 2 is the Konto tab, where Commerce takes the text box as a product key.
                Host.Field<Button[]>(launcher, "tabs")[2].PerformClick();
                // A well-formed key and an empty string both get the same refusal.
                foreach (string code in new[] { "ABCD-EFGH-IJKL-MNOP", "" })
                {
                    Host.Field<TextBox>(launcher, "input").Text = code;
                    Host.Pump((Task)Host.Call(launcher, "Commerce"));
                    Assert.Equal("Dieser Code ist ungültig oder wurde bereits eingelöst.", Host.Field<Label>(launcher, "state").Text);
                }
            }
        });
    }

    [Fact]
    public async Task PlayIsRefusedByTheLicenceService()
    {
        await Host.SignIn("bruno");
        Host.Install("0.16.0");
        try
        {
            // bruno is signed in and has game files installed but has not bought the game, so the
            // licence service refuses the start.
            var play = Assert.Throws<IOException>(() => Store.PlaySession());
            Assert.Equal("Der Lizenzdienst hat den Spielstart abgelehnt.", play.Message);
        }
        finally { Host.Uninstall(); }
    }

    [Fact]
    public void FriendsWindowRequestAcceptAndRemove()
    {
        Host.Ui(() =>
        {
            Host.Pump(Host.SignIn("carla"));
            using (Launcher launcher = Host.Open())
            using (Form window = (Form)Activator.CreateInstance(typeof(Launcher).GetNestedType("FriendsWindow", System.Reflection.BindingFlags.NonPublic), launcher))
            {
                Label status = Host.Field<Label>(window, "status");
                ListView people = Host.Field<ListView>(window, "people");
                TextBox friendCode = Host.Field<TextBox>(window, "friendCode");
                // Presses a button, then pumps messages until the window's private loading flag
                // clears, so status and list are read only after the request has finished.
                Action<string> click = name => { Host.Field<Button>(window, name).PerformClick(); Host.Pump(System.Threading.Tasks.Task.Run(() => { while (Host.Field<bool>(window, "loading")) System.Threading.Thread.Sleep(5); })); };
                window.Show();
                Host.Pump(System.Threading.Tasks.Task.Delay(300));
                click("refresh");
                Host.Field<TextBox>(window, "profileName").Text = "Carla";
                click("save");
                Assert.Equal("Anzeigename gespeichert.", status.Text);
                string carla = Host.Field<TextBox>(window, "ownCode").Text;
                // A friend code is five groups of four uppercase letters or digits, joined by
                // hyphens.
                Assert.Matches("^([A-Z0-9]{4}-){4}[A-Z0-9]{4}$", carla);
                Host.Pump(Host.SignIn("dario"));
                click("refresh");
                // Both an unknown code and dario's own code are refused, each with its own
                // message.
                foreach (string code in new[] { "ZZZZ", Host.Field<TextBox>(window, "ownCode").Text })
                {
                    friendCode.Text = code;
                    click("add");
                    Assert.Equal(code == "ZZZZ" ? "Diesen Freundescode gibt es nicht." : "Das ist dein eigener Freundescode.", status.Text);
                }
                // carla's code is entered in lowercase and still accepted: the box is cleared and
                // Carla is listed with a pending request.
                friendCode.Text = carla.ToLowerInvariant();
                click("add");
                Assert.Equal("", friendCode.Text);
                Assert.Equal(new[] { "Carla", "Anfrage gesendet" }, people.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(item => item.Text));
                Host.Pump(Host.SignIn("carla"));
                click("refresh");
                people.Items[0].Selected = true;
                // For an incoming request, the remove button reads Ablehnen (decline).
                Assert.Equal("Ablehnen", Host.Field<Button>(window, "remove").Text);
                click("accept");
                Assert.Equal("Freund hinzugefügt.", status.Text);
                Assert.Equal("Befreundet", people.Items[0].SubItems[1].Text);
                people.Items[0].Selected = true;
                click("remove");
                Assert.Empty(people.Items);
            }
        });
    }

    [Fact]
    public async Task AccountKeyBackupAndSwitch()
    {
        string key = Membership.Secret();
        Assert.Matches("^[a-f0-9]{64}$", key);
        // Secret returns 64 lowercase hex characters and gives the same key on every call.
        Assert.Equal(key, Membership.Secret());
        // A malformed key is rejected with FormatException, and the stored key stays as it was.
        Assert.Throws<FormatException>(() => Membership.Save("kein-schluessel"));
        Assert.Equal(key, Membership.Secret());
        string other = new string('b', 64);
        Membership.Save(other);
        Assert.Equal(other, Membership.Secret());
        Environment.SetEnvironmentVariable("SELROREL_USER", "emil");
        await AccountLogin.Login(true);
        Environment.SetEnvironmentVariable("SELROREL_USER", "frida");
        // With the same account key, Login(true) has already linked it to emil, so taking it over
        // as frida is refused.
        var taken = await Assert.ThrowsAsync<IOException>(() => AccountLogin.Login(true));
        Assert.Equal("Dieses Konto ist bereits anders verknüpft. Melde dich ohne Übernahme an.", taken.Message);
    }
}
