using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelneNor.Distribution;
using Xunit;

public class AccountTests
{
    [Fact]
    public async Task SignInThroughTheBrowserAndSignOut()
    {
        AccountLogin.SignOut();
        await Host.SignIn("anna");
        Assert.True(AccountLogin.SignedIn);
        Assert.Equal(48, (await AccountLogin.Bearer()).Length);
        Assert.NotNull(await Membership.Request("account", null));
        AccountLogin.SignOut();
        Assert.False(AccountLogin.SignedIn);
        var error = await Assert.ThrowsAsync<IOException>(() => AccountLogin.Bearer());
        Assert.Equal("Bitte zuerst im Reiter Konto anmelden.", error.Message);
    }

    [Fact]
    public void CheckOfAnAccountWithoutTheGame()
    {
        Host.Ui(() =>
        {
            Host.Pump(Host.SignIn("ida"));
            using (Launcher launcher = Host.Open())
            {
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
                Host.Answer(confirm => Host.Click(confirm, "Abbrechen"));
                Host.Pump((Task)Host.Call(launcher, "Commerce"));
                Assert.Equal("Zum Spielen PelneNor kaufen oder einen Produkt-Key einlösen.", state.Text);
                Host.Answer(confirm => Host.Click(confirm, "Zahlungspflichtig kaufen"));
                Host.Pump((Task)Host.Call(launcher, "Commerce"));
                Assert.Equal("Zahlung nicht bestätigt: Dein Guthaben reicht nicht aus.", state.Text);
                Host.Server.Credit("jonas", 1000);
                Host.Answer(confirm => Host.Click(confirm, "Zahlungspflichtig kaufen"));
                Host.Pump((Task)Host.Call(launcher, "Commerce"));
                Assert.StartsWith("Kauf abgeschlossen. Bestellnummer SR-", state.Text);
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
                Host.Field<Button[]>(launcher, "tabs")[2].PerformClick();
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
        Directory.CreateDirectory(Path.GetDirectoryName(Store.Game("0.16.0")));
        File.WriteAllText(Store.Game("0.16.0"), "");
        File.WriteAllText(Path.Combine(Store.Root, "current.txt"), "0.16.0");
        try
        {
            var play = Assert.Throws<IOException>(() => Store.PlaySession());
            Assert.Equal("Der Lizenzdienst hat den Spielstart abgelehnt.", play.Message);
        }
        finally { Host.Uninstall(); }
    }

    [Fact]
    public async Task FriendsRequestAcceptAndRemove()
    {
        await Host.SignIn("carla");
        var carla = await Membership.Request<FriendRoster>("friends", "{\"action\":\"profile\",\"name\":\"Carla\"}");
        await Host.SignIn("dario");
        var dario = await Membership.Request<FriendRoster>("friends", null);
        Assert.Equal(20, dario.code.Length);
        string typed = string.Join("-", carla.code.Substring(0, 10), carla.code.Substring(10)).ToLowerInvariant();
        var sent = await Membership.Request<FriendRoster>("friends", "{\"action\":\"request\",\"code\":\"" + typed + "\"}");
        Assert.Contains(sent.peers, peer => peer.code == carla.code && peer.state == "outgoing" && peer.name == "Carla");
        var unknown = await Assert.ThrowsAsync<IOException>(() => Membership.Request<FriendRoster>("friends", "{\"action\":\"request\",\"code\":\"ZZZZ\"}"));
        Assert.Equal("Diesen Freundescode gibt es nicht.", unknown.Message);
        var own = await Assert.ThrowsAsync<IOException>(() => Membership.Request<FriendRoster>("friends", "{\"action\":\"request\",\"code\":\"" + dario.code + "\"}"));
        Assert.Equal("Das ist dein eigener Freundescode.", own.Message);
        await Host.SignIn("carla");
        Assert.Contains((await Membership.Request<FriendRoster>("friends", null)).peers, peer => peer.code == dario.code && peer.state == "incoming");
        var accepted = await Membership.Request<FriendRoster>("friends", "{\"action\":\"accept\",\"code\":\"" + dario.code + "\"}");
        Assert.Contains(accepted.peers, peer => peer.code == dario.code && peer.state == "friend");
        await Host.SignIn("dario");
        Assert.Contains((await Membership.Request<FriendRoster>("friends", null)).peers, peer => peer.code == carla.code && peer.state == "friend");
        Assert.Empty((await Membership.Request<FriendRoster>("friends", "{\"action\":\"remove\",\"code\":\"" + carla.code + "\"}")).peers);
    }

    [Fact]
    public async Task AccountKeyBackupAndSwitch()
    {
        string key = Membership.Secret();
        Assert.Matches("^[a-f0-9]{64}$", key);
        Assert.Equal(key, Membership.Secret());
        Assert.Throws<FormatException>(() => Membership.Save("kein-schluessel"));
        Assert.Equal(key, Membership.Secret());
        string other = new string('b', 64);
        Membership.Save(other);
        Assert.Equal(other, Membership.Secret());
        Environment.SetEnvironmentVariable("SELROREL_USER", "emil");
        await AccountLogin.Login(true);
        Environment.SetEnvironmentVariable("SELROREL_USER", "frida");
        var taken = await Assert.ThrowsAsync<IOException>(() => AccountLogin.Login(true));
        Assert.Equal("Dieses Konto ist bereits anders verknüpft. Melde dich ohne Übernahme an.", taken.Message);
    }
}
