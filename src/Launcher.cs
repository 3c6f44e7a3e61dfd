/*
 * A WinForms game launcher window with four pages: library (0), shop catalog (1), account (2) and
 * product page (3). ShowPage sets the visibility and enabled state of each page's controls and
 * then calls LayoutDesktop, which places everything from the current client size. On first show it
 * asks LauncherUpdates whether to hand over to a newer launcher, then runs Check: Check loads the
 * account from Membership, fetches the latest release from the Store origins and decides whether
 * to offer an install or update, which Download performs on a worker thread. The busy and shopping
 * flags block navigation and actions while network work runs. The nested FriendsWindow dialog
 * manages a friends roster through the same Membership service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PelneNor.Distribution
{
    /// <summary>
    /// The main launcher form. Its controls are created as fields and wired in the Build* methods;
    /// the page, busy, shopping and accountState fields are the shared state that ShowPage and
    /// LayoutDesktop read on every refresh.
    /// </summary>
    internal sealed class Launcher : Form
    {
        /// <summary>
        /// Page indices used by ShowPage and the header tabs. 0 is the library and 2 is the account
        /// page. CatalogPage and ProductPage both use the storefront panel instead of content.
        /// </summary>
        private const int CatalogPage = 1;
        /// <summary>
        /// There are only three tabs, so this page has no tab of its own; LayoutDesktop highlights
        /// the shop tab while it is shown.
        /// </summary>
        private const int ProductPage = 3;
        private readonly Panel header = new Panel();
        private readonly Panel footer = new Panel(), viewport = new Panel(), releaseCard = new Panel();
        private readonly Panel infoCard = new Panel(), links = new Panel(), stripe = new Panel();
        private readonly TextBox search = new TextBox();
        private readonly Label meta = new Label(), releaseTitle = new Label(), releaseText = new Label(), facts = new Label(), noMatches = new Label();
        private readonly PictureBox truck = new PictureBox();
        private readonly Button discover = new Button(), redeem = new Button(), shopLink = new Button(), libraryLink = new Button();
        private readonly ToolTip hints = new ToolTip();
        /// <summary>
        /// Stays false until BuildDesktop finishes, so Resize events raised during construction do
        /// not lay out half-built controls.
        /// </summary>
        private bool desktopReady;
        private readonly Panel actionStrip = new Panel();
        private readonly Label activityHeading = new Label(), detailsHeading = new Label(), platformCaption = new Label();
        private readonly Label platformValue = new Label(), versionCaption = new Label(), lastCaption = new Label();
        private readonly Label lastValue = new Label(), timeCaption = new Label(), timeValue = new Label();
        private readonly Button settings = new Button();
        private readonly Panel searchBar = new Panel();
        private readonly Button searchIcon = new Button(), filterIcon = new Button();
        /// <summary>
        /// Toggled by filterIcon; when true, UpdateGameList shows the game only if
        /// Store.Installed() returns a value.
        /// </summary>
        private bool installedOnly;
        private readonly Button friendsButton = new Button();
        private readonly Label state = new Label(), version = new Label();
        private readonly Button action = new Button(), play = new Button();
        private readonly ProgressBar bar = new ProgressBar();
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        /// <summary>
        /// 1,800,000 ms is 30 minutes; each tick runs Check again, and Check returns at once if
        /// another operation is running.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer{Interval=1800000};
        /// <summary>
        /// The Store origin that answered the last successful release query; Download passes it to
        /// Store.Install together with the release.
        /// </summary>
        private string origin;
        /// <summary>
        /// Non-null only when a release should be offered, either because nothing is installed or
        /// because it is newer than the installed version. The action button checks again when this
        /// is null and downloads otherwise.
        /// </summary>
        private Release latest;
        /// <summary>
        /// busy is set during both Check and Download, checking only during Check. NavigationLocked
        /// combines them so that pages can still be switched while a version check runs, but not
        /// during an install.
        /// </summary>
        private bool busy, checking;
        private readonly Panel content = new Panel(), side = new Panel();
        private readonly Label balance = new Label(), section = new Label(), description = new Label();
        private readonly Button commerceAction = new Button();
        private readonly TextBox input = new TextBox();
        private readonly Button restore = new Button(), backup = new Button();
        private readonly PictureBox cover = new PictureBox();
        private readonly ListView games = new ListView();
        private readonly Label gamesHeading = new Label();
        /// <summary>
        /// Index n is both the tab's position in this array and the page number its click opens.
        /// </summary>
        private readonly Button[] tabs = new Button[3];
        /// <summary>
        /// Replaced by every successful Membership response and reset to a fresh instance after
        /// failures or account switches, so ShowPage always reads the latest known ownership and
        /// balance.
        /// </summary>
        private AccountState accountState = new AccountState();
        /// <summary>
        /// Assigned in BuildLibrary after the sign-in buttons exist; ShowPage tests it for null
        /// because it can run earlier.
        /// </summary>
        private Action accountLoginVisibility;
        private int page;
        /// <summary>
        /// Set while a purchase, redemption or sign-in is in progress; it locks navigation and
        /// disables commerce and install actions.
        /// </summary>
        private bool shopping;
        private readonly Color surface = Color.FromArgb(39,44,53), rail = Color.FromArgb(23,29,38), raised = Color.FromArgb(47,54,65);
        private readonly Color ink = Color.FromArgb(224,229,236), muted = Color.FromArgb(163,174,187), accent = Color.FromArgb(92,189,239);
        private readonly Panel storefront = new Panel(), product = new Panel(), buyStrip = new Panel(), gameInfo = new Panel();
        private readonly Label productTitle = new Label(), productPath = new Label(), productCopy = new Label(), studioLine = new Label();
        private readonly Label genreLine = new Label(), offerTitle = new Label(), offerTerms = new Label();
        private readonly GalleryFrame gallery = new GalleryFrame();
        private readonly PictureBox capsule = new PictureBox();
        private readonly Button storeBuy = new Button(), previousImage = new Button(), nextImage = new Button();
        private readonly Button[] thumbs = new Button[4];
        /// <summary>
        /// Resource name fragments for the gallery; entry n pairs with shotNames[n],
        /// galleryImages[n] and thumbs[n].
        /// </summary>
        private readonly string[] shots = {"aussenposten-abend","waldstrasse","transport","pickup"};
        private readonly string[] shotNames = {"Außenposten Nord","Waldstraße","Transport-Lkw","Forst-Pickup"};
        /// <summary>
        /// Filled in BuildStorefront before BuildCatalog reuses the same images, and disposed when
        /// the form is disposed.
        /// </summary>
        private readonly Image[] galleryImages = new Image[4];
        private readonly Label shotCaption = new Label();
        private readonly Button navBack = new Button(), navForward = new Button();
        /// <summary>
        /// Back/forward history of page numbers; cursor indexes the current entry and is -1 until
        /// the first page is recorded.
        /// </summary>
        private readonly List<int> destinations = new List<int>();
        private int cursor = -1;
        private int selectedShot;
        /// <summary>
        /// Set only while Travel calls ShowPage, so RememberPage moves through the history without
        /// adding to it.
        /// </summary>
        private bool traveling;
        private readonly ToolStripRenderer clientRenderer = new ToolStripProfessionalRenderer(new ClientMenuColors());
        private readonly Panel catalog = new Panel(), featuredCopy = new Panel();
        private readonly PictureBox featuredArt = new PictureBox();
        private readonly Label catalogTitle = new Label(), featuredTitle = new Label(), featuredDetails = new Label(), featuredPrice = new Label();
        private readonly Button openProduct = new Button();
        private readonly Button[] featuredThumbs = new Button[4], guideLinks = new Button[2];
        private readonly Label catalogFacts = new Label(), guideHeading = new Label();
        /// <summary>
        /// Drawn over featuredArt in its Paint handler and disposed together with that picture box.
        /// </summary>
        private Bitmap catalogLogo;

        /// <summary>
        /// Modal friends dialog. Every server exchange goes through LoadRoster, which sends an
        /// optional JSON action to the "friends" endpoint and rebuilds the list from the response;
        /// a 30-second timer repeats the plain refresh while the dialog is open.
        /// </summary>
        private sealed class FriendsWindow : Form
        {
            private readonly Label status = new Label();
            private readonly TextBox profileName = new TextBox(), friendCode = new TextBox(), ownCode = new TextBox();
            private readonly ListView people = new ListView();
            private readonly Button copy = new Button(), add = new Button(), save = new Button(), refresh = new Button();
            private readonly Button accept = new Button(), remove = new Button();
            /// <summary>
            /// 30,000 ms between automatic roster refreshes. It is first started after a load
            /// finishes and disposed when the dialog closes.
            /// </summary>
            private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer{Interval=30000};
            private readonly Launcher owner;
            /// <summary>
            /// Guards against overlapping requests: LoadRoster returns false right away while this
            /// is set, and UpdateActions disables the buttons.
            /// </summary>
            private bool loading;
            /// <summary>
            /// Null until the first successful response. Save, add and copy stay disabled until
            /// then, and the name field is initialized from the first roster.
            /// </summary>
            private FriendRoster roster;
            public FriendsWindow(Launcher launcher)
            {
                owner=launcher;
                Text="Freunde · SelroRel";
                Icon=owner.Icon;
                BackColor=owner.rail;
                ForeColor=owner.ink;
                Font=new Font("Segoe UI",10);
                AutoScaleMode=AutoScaleMode.Dpi;
                ClientSize=new Size(500,520);
                StartPosition=FormStartPosition.CenterParent;
                FormBorderStyle=FormBorderStyle.FixedDialog;
                MaximizeBox=MinimizeBox=false;
                AddCaption("Freunde",18,12,16,true);
                AddCaption("Dein Anzeigename",18,58,9,false);
                AddField(profileName,18,81,310,"Dein Anzeigename");
                profileName.MaxLength=24;
                AddButton(save,"Speichern",340,78,140);
                AddCaption("Dein Freundescode",18,118,9,false);
                AddField(ownCode,18,142,310,"Dein Freundescode");
                ownCode.ReadOnly=true;
                AddButton(copy,"Code kopieren",340,139,140);
                AddCaption("Freund hinzufügen",18,181,9,true);
                AddField(friendCode,18,205,310,"Freundescode eingeben");
                friendCode.MaxLength=32;
                AddButton(add,"Anfrage senden",340,202,140);
                people.SetBounds(18,254,462,169);
                people.BackColor=owner.surface;
                people.ForeColor=owner.ink;
                people.View=View.Details;
                people.FullRowSelect=true;
                people.MultiSelect=false;
                people.HideSelection=false;
                people.HeaderStyle=ColumnHeaderStyle.Nonclickable;
                people.BorderStyle=BorderStyle.None;
                people.Columns.Add("Spieler",212);
                people.Columns.Add("Status",222);
                people.OwnerDraw=true;
                people.DrawColumnHeader+=(s,e)=>{using(SolidBrush brush=new SolidBrush(owner.raised))e.Graphics.FillRectangle(brush,e.Bounds);TextRenderer.DrawText(e.Graphics,e.Header.Text,Font,Rectangle.Inflate(e.Bounds,-8,0),owner.muted,TextFormatFlags.VerticalCenter);};
                // Each row's Tag holds its FriendEntry. The name column uses the ink color, and
                // the status column is highlighted in accent only for incoming requests.
                people.DrawSubItem+=(s,e)=>{bool selected=e.Item.Selected;using(SolidBrush brush=new SolidBrush(selected?owner.raised:owner.surface))e.Graphics.FillRectangle(brush,e.Bounds);FriendEntry entry=(FriendEntry)e.Item.Tag;Color color=e.ColumnIndex==0?owner.ink:entry.state=="incoming"?owner.accent:owner.muted;TextRenderer.DrawText(e.Graphics,e.SubItem.Text,Font,Rectangle.Inflate(e.Bounds,-8,0),color,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);};
                people.AccessibleName="Freunde und Anfragen";
                Controls.Add(people);
                AddButton(refresh,"Aktualisieren",18,432,120);
                AddButton(accept,"Annehmen",159,432,135);
                AddButton(remove,"Entfernen",305,432,175);
                status.ForeColor=owner.muted;
                status.SetBounds(18,471,462,44);
                status.AutoEllipsis=true;
                Controls.Add(status);
                people.SelectedIndexChanged+=(s,e)=>UpdateActions();
                // Clipboard.SetText can throw ExternalException when the clipboard is busy; the
                // fallback selects the code so the user can copy it by hand.
                copy.Click+=(s,e)=>{try{Clipboard.SetText(ownCode.Text);status.Text="Freundescode kopiert.";}catch(ExternalException){ownCode.Focus();ownCode.SelectAll();status.Text="Kopiere den markierten Code mit Strg+C.";}};
                save.Click+=async(s,e)=>await LoadRoster(new{action="profile",name=profileName.Text},"Anzeigename gespeichert.");
                // The code field is cleared only when the request succeeded, so a rejected code
                // stays available for correction.
                add.Click+=async(s,e)=>{if(await LoadRoster(new{action="request",code=friendCode.Text},"Liste aktualisiert."))friendCode.Clear();};
                refresh.Click+=async(s,e)=>await LoadRoster(null,null);
                accept.Click+=async(s,e)=>await ChangeSelected("accept");
                remove.Click+=async(s,e)=>await ChangeSelected("remove");
                // Enter sends the request only when the add button is enabled, which means no load
                // is running and a roster exists.
                friendCode.KeyDown+=(s,e)=>{if(e.KeyCode==Keys.Enter&&add.Enabled){e.SuppressKeyPress=true;add.PerformClick();}};
                timer.Tick+=async(s,e)=>await LoadRoster(null,null);
                // The timer is started explicitly after the first successful load. LoadRoster's
                // finally block also starts it after later loads.
                Shown+=async(s,e)=>{if(await LoadRoster(null,null))timer.Start();};
                FormClosed+=(s,e)=>timer.Dispose();
                UpdateActions();
            }
            /// <summary>
            /// Skipped in high-contrast mode. It requests window attribute 20 with value 1, tries
            /// attribute 19 if that call returns nonzero, and then sets attribute 35 to the dialog
            /// background as a Win32 color.
            /// </summary>
            protected override void OnHandleCreated(EventArgs e)
            {
                base.OnHandleCreated(e);
                if(SystemInformation.HighContrast)return;
                int dark=1,color=ColorTranslator.ToWin32(BackColor);
                if(DwmSetWindowAttribute(Handle,20,ref dark,4)!=0)DwmSetWindowAttribute(Handle,19,ref dark,4);
                DwmSetWindowAttribute(Handle,35,ref color,4);
            }
            private void AddCaption(string text,int x,int y,int size,bool bold)
            {
                Label caption=new Label{Text=text,AutoSize=true,Location=new Point(x,y),ForeColor=bold?owner.ink:owner.muted,Font=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular)};
                Controls.Add(caption);
            }
            private void AddField(TextBox field,int x,int y,int width,string name)
            {
                field.AccessibleName=name;
                field.BackColor=owner.surface;
                field.ForeColor=owner.ink;
                field.BorderStyle=BorderStyle.FixedSingle;
                field.SetBounds(x,y,width,26);
                Controls.Add(field);
            }
            private void AddButton(Button button,string title,int x,int y,int width)
            {
                owner.ButtonStyle(button);
                button.Text=title;
                button.SetBounds(x,y,width,32);
                Controls.Add(button);
            }
            private FriendEntry Selected()
            {
                return people.SelectedItems.Count==0?null:(FriendEntry)people.SelectedItems[0].Tag;
            }
            /// <summary>
            /// Recomputes every button from loading, roster and the selection. It must run after
            /// any change to these, which the selection event and LoadRoster do.
            /// </summary>
            private void UpdateActions()
            {
                FriendEntry selected=Selected();
                refresh.Enabled=!loading;
                save.Enabled=add.Enabled=copy.Enabled=!loading&&roster!=null;
                accept.Enabled=!loading&&selected!=null&&selected.state=="incoming";
                remove.Enabled=!loading&&selected!=null;
                // The remove button's label depends on the relation: an existing friend is
                // removed, an incoming request is declined, and any other state is a sent request
                // being withdrawn.
                remove.Text=selected==null?"Entfernen":selected.state=="friend"?"Entfernen":selected.state=="incoming"?"Ablehnen":"Zurückziehen";
            }
            /// <summary>
            /// Does nothing without a selection. The server identifies the peer by its code, not by
            /// the displayed name.
            /// </summary>
            private async Task ChangeSelected(string action)
            {
                FriendEntry selected=Selected();
                if(selected!=null)await LoadRoster(new{action=action,code=selected.code},action=="accept"?"Freund hinzugefügt.":"Liste aktualisiert.");
            }
            /// <summary>
            /// Returns true only when a valid roster arrived and was shown. A null data argument is
            /// a plain refresh; otherwise the object is serialized to JSON as the request body. On
            /// failure the exception message is shown in the status label.
            /// </summary>
            private async Task<bool> LoadRoster(object data,string notice)
            {
                if(loading||IsDisposed)return false;
                loading=true;
                UpdateActions();
                if(roster==null)status.Text="Freundesliste wird geladen …";
                try
                {
                    string body=data==null?null:new JavaScriptSerializer().Serialize(data);
                    FriendRoster next=await Membership.Request<FriendRoster>("friends",body);
                    // The dialog may have closed while awaiting; after that no control is touched.
                    if(IsDisposed)return false;
                    // A response without peers or without the user's own code is treated as a
                    // failure and reported through the catch below.
                    if(next==null||next.peers==null||string.IsNullOrEmpty(next.code))throw new InvalidOperationException("Ungültige Antwort vom Freundesdienst.");
                    // The selection is remembered by friend code so that the same person is
                    // selected again after the list is rebuilt.
                    string selected=Selected()==null?null:Selected().code;
                    // Overwrites the name field only on the first load, when the user has not
                    // edited it (it still equals the old name), or when the server name changed;
                    // otherwise an unsaved edit survives the 30-second refresh.
                    if(roster==null||profileName.Text==roster.name||next.name!=roster.name)profileName.Text=next.name;
                    roster=next;
                    // Splits the first 20 characters of the code into five groups of four, e.g.
                    // "AAAABBBBCCCCDDDDEEEE" becomes "AAAA-BBBB-CCCC-DDDD-EEEE". A shorter code
                    // makes Substring throw, which the catch reports as an error.
                    ownCode.Text=String.Join("-",Enumerable.Range(0,5).Select(i=>next.code.Substring(i*4,4)));
                    people.BeginUpdate();
                    people.Items.Clear();
                    foreach(FriendEntry entry in next.peers)
                    {
                        ListViewItem row=new ListViewItem(entry.name){Tag=entry};
                        row.SubItems.Add(entry.state=="friend"?"Befreundet":entry.state=="incoming"?"Eingehende Anfrage":"Anfrage gesendet");
                        people.Items.Add(row);
                        if(entry.code==selected)row.Selected=true;
                    }
                    people.EndUpdate();
                    // An explicit notice from the calling action wins; otherwise an empty roster
                    // gets a hint and a non-empty one clears the status.
                    status.Text=notice??(next.peers.Length==0?"Noch keine Freunde. Teile deinen Code oder sende eine Anfrage.":"");
                    return true;
                }
                catch(Exception error){if(!IsDisposed)status.Text=error.Message;return false;}
                finally
                {
                    // Runs on success and failure alike: it releases the guard, refreshes the
                    // buttons and restarts the refresh timer unless the dialog was disposed in the
                    // meantime.
                    loading=false;
                    if(!IsDisposed)
                    {
                        UpdateActions();
                        if(!IsDisposed)timer.Start();
                    }
                }
            }
        }
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr window,int attribute,ref int value,int size);

        /// <summary>
        /// Reads the last play time (UTC ticks) and the total seconds from Store.History. Ticks
        /// outside 1..DateTime.MaxValue.Ticks are shown as not yet recorded.
        /// </summary>
        private void RefreshHistory()
        {
            long last=Store.History("LastUtc"), seconds=Store.History("Seconds");
            lastValue.Text=last>0&&last<=DateTime.MaxValue.Ticks?new DateTime(last,DateTimeKind.Utc).ToLocalTime().ToString("dd.MM.yyyy HH:mm"):"Noch nicht erfasst";
            // Examples: 3725 s gives "1 Std. 2 Min.", 45 s gives "< 1 Min.", 0 s gives "0 Min."
            // and 600 s gives "10 Min.".
            timeValue.Text=seconds>=3600?(seconds/3600)+" Std. "+((seconds%3600)/60)+" Min.":seconds>0&&seconds<60?"< 1 Min.":(seconds/60)+" Min.";
        }

        /// <summary>
        /// Edits the optional player name stored in the registry under Store.HistoryKey; the dialog
        /// closes only after a valid name is saved.
        /// </summary>
        private void GameSettings()
        {
            using(Form dialog=new Form())
            {
                dialog.Text="PelneNor – Spieleinstellungen";
                dialog.Icon=Icon;
                dialog.BackColor=surface;
                dialog.ForeColor=ink;
                dialog.Font=Font;
                dialog.ClientSize=new Size(390,148);
                dialog.FormBorderStyle=FormBorderStyle.FixedDialog;
                dialog.StartPosition=FormStartPosition.CenterParent;
                dialog.MaximizeBox=false;
                dialog.MinimizeBox=false;
                Label title=new Label{Text="Spielername beim Start (optional)",AutoSize=true,Location=new Point(16,16)};
                TextBox field=new TextBox{MaxLength=24,BackColor=rail,ForeColor=ink,Text=Microsoft.Win32.Registry.GetValue(Store.HistoryKey,"PlayerName","") as string};
                field.SetBounds(16,45,358,28);
                Button save=new Button{Text="Speichern"};
                ButtonStyle(save);
                save.SetBounds(249,94,125,34);
                save.Click+=(s,e)=>{
                    string name=field.Text.Trim();
                    // The name is trimmed and then allows 0 to 24 letters, digits, spaces,
                    // underscores, dots and hyphens, so an empty name is accepted and clears the
                    // stored value.
                    if(!Regex.IsMatch(name,@"^[\p{L}\p{N} _.-]{0,24}$"))
                    {
                        MessageBox.Show(dialog,"Erlaubt sind Buchstaben, Zahlen, Leerzeichen, Punkt, Bindestrich und Unterstrich.");
                        return;
                    }
                    Microsoft.Win32.Registry.SetValue(Store.HistoryKey,"PlayerName",name);
                    dialog.DialogResult=DialogResult.OK;
                };
                dialog.Controls.AddRange(new Control[]{title,field,save});
                dialog.AcceptButton=save;
                dialog.ShowDialog(this);
            }
        }
        /// <summary>
        /// Paints the action strip with a horizontal gradient. A zero-sized panel is skipped
        /// because LinearGradientBrush rejects an empty rectangle.
        /// </summary>
        private static void PaintStrip(object sender,PaintEventArgs e)
        {
            Rectangle bounds=((Panel)sender).ClientRectangle;
            if(bounds.Width<1||bounds.Height<1)return;
            using(LinearGradientBrush brush=new LinearGradientBrush(bounds,
                Color.FromArgb(62,70,77),Color.FromArgb(39,44,52),0F))
            e.Graphics.FillRectangle(brush,bounds);
        }
        private void StripLabel(Label label,string text,bool caption)
        {
            label.Text=text;
            label.AutoEllipsis=true;
            label.BackColor=Color.Transparent;
            label.Font=new Font("Segoe UI",caption?8.5F:10.5F,caption?FontStyle.Bold:FontStyle.Regular);
            label.ForeColor=caption?muted:ink;
            actionStrip.Controls.Add(label);
        }
        /// <summary>
        /// Loads an embedded resource and copies it into a new Bitmap, so the returned image no
        /// longer depends on the stream that is disposed here.
        /// </summary>
        private static Bitmap Artwork(string name)
        {
            using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using(Image image=Image.FromStream(stream))
            return new Bitmap(image);
        }
        /// <summary>
        /// Styles a navigation button. NavigationLocked is checked at click time, so the same
        /// button works again once busy or shopping clears.
        /// </summary>
        private void Link(Button b,Control parent,string text,int target)
        {
            ButtonStyle(b);b.Text=text;parent.Controls.Add(b);b.Click+=(s,e)=>{if(!NavigationLocked)ShowPage(target);};
        }
        /// <summary>
        /// Same title-bar treatment as the friends dialog, using the rail color for attribute 35;
        /// skipped in high-contrast mode.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if(SystemInformation.HighContrast)return;
            int dark=1,color=ColorTranslator.ToWin32(rail);
            if(DwmSetWindowAttribute(Handle,20,ref dark,4)!=0)DwmSetWindowAttribute(Handle,19,ref dark,4);
            DwmSetWindowAttribute(Handle,35,ref color,4);
        }
        /// <summary>
        /// Builds the sidebar search row: a focus button, a borderless text box and a toggle for
        /// the installed-only filter.
        /// </summary>
        private void BuildSearch()
        {
            searchBar.BackColor=rail;
            search.AccessibleName="Spiele suchen";
            search.BorderStyle=BorderStyle.None;
            search.BackColor=rail;
            search.ForeColor=ink;
            searchBar.Controls.AddRange(new Control[]{searchIcon,search,filterIcon});
            foreach(Button button in new[]{searchIcon,filterIcon})
            {
                ButtonStyle(button);
                button.BackColor=rail;
                button.Font=new Font("Segoe MDL2 Assets",12);
            }
            searchIcon.Text="\uE721";
            searchIcon.AccessibleName="Spiele suchen";
            filterIcon.Text="\uE71C";
            filterIcon.AccessibleName="Nur installierte Spiele anzeigen";
            hints.SetToolTip(searchIcon,searchIcon.AccessibleName);
            hints.SetToolTip(filterIcon,filterIcon.AccessibleName);
            searchIcon.Click+=(s,e)=>search.Focus();
            // Toggling the filter updates its colors, tooltip and accessible name, then rebuilds
            // the game list with the current ownership.
            filterIcon.Click+=(s,e)=>{
                installedOnly=!installedOnly;
                filterIcon.BackColor=installedOnly?raised:rail;
                filterIcon.ForeColor=installedOnly?accent:ink;
                string tip=installedOnly?"Installationsfilter ausschalten":"Nur installierte Spiele anzeigen";
                hints.SetToolTip(filterIcon,tip);
                filterIcon.AccessibleName=tip;
                UpdateGameList(accountState.owned);
            };
        }
        /// <summary>
        /// Builds every library, header, sidebar and footer control once. Several are parented in
        /// more than one place during the build (play and action end up in actionStrip), so the
        /// order of AddRange calls matters.
        /// </summary>
        private void BuildDesktop()
        {
            Text="SelroRel - Launcher";Icon=Icon.ExtractAssociatedIcon(Store.Self);AutoScaleMode=AutoScaleMode.Dpi;
            Font=new Font("Segoe UI",10);ForeColor=ink;BackColor=surface;MinimumSize=new Size(880,620);ClientSize=new Size(1280,790);StartPosition=FormStartPosition.CenterScreen;
            header.BackColor=rail;footer.BackColor=rail;side.BackColor=Color.FromArgb(35,40,49);Controls.AddRange(new Control[]{header,side,viewport,footer});
            MenuStrip menu=new MenuStrip{BackColor=rail,ForeColor=muted,Dock=DockStyle.None,AutoSize=true};
            ToolStripMenuItem app=new ToolStripMenuItem("SelroRel");
            app.DropDownItems.Add("Launcher schließen",null,(s,e)=>Close());
            menu.Items.Add(app);
            ToolStripMenuItem view=new ToolStripMenuItem("Ansicht");
            view.DropDownItems.Add("Bibliothek",null,(s,e)=>{if(!NavigationLocked)ShowPage(0);});
            view.DropDownItems.Add("Shop",null,(s,e)=>{if(!NavigationLocked)ShowPage(CatalogPage);});
            menu.Items.Add(view);
            ToolStripMenuItem help=new ToolStripMenuItem("Hilfe");
            help.DropDownItems.Add("Steuerung und Konto",null,(s,e)=>MessageBox.Show(this,"Installiere PelneNor in deiner Bibliothek. Mit Spielen startest du das installierte Spiel. Gutscheine und Spiele-Keys löst du im Kontobereich ein.","SelroRel - Launcher"));
            menu.Items.Add(help);
            header.Controls.Add(menu);
            menu.Location=new Point(8,1);MainMenuStrip=menu;
            // Tabs get page numbers 0, 1 and 2 from their array index; LayoutDesktop later places
            // them in the order shop, library, account.
            string[] titles={"BIBLIOTHEK","SHOP","KONTO"};for(int n=0;n<tabs.Length;n++){Button b=tabs[n]=new Button();Link(b,header,titles[n],n);b.Font=new Font("Segoe UI",12,FontStyle.Bold);b.BackColor=rail;}
            header.Controls.Add(stripe);stripe.BackColor=accent;header.Controls.Add(balance);balance.TextAlign=ContentAlignment.MiddleRight;balance.ForeColor=muted;
            Button library=new Button();Link(library,side,"Bibliothek",0);library.TextAlign=ContentAlignment.MiddleLeft;library.Padding=new Padding(8,0,0,0);library.Dock=DockStyle.Top;library.Height=32;
            BuildSearch();
            side.Controls.AddRange(new Control[]{searchBar,gamesHeading,games,noMatches});
            gamesHeading.ForeColor=muted;gamesHeading.Font=new Font("Segoe UI",9,FontStyle.Bold);
            games.View=View.Details;games.HeaderStyle=ColumnHeaderStyle.None;games.MultiSelect=false;games.FullRowSelect=true;games.HideSelection=false;games.BorderStyle=BorderStyle.None;games.BackColor=side.BackColor;games.ForeColor=ink;
            games.Columns.Add("Spiel");
            games.SmallImageList=new ImageList{ImageSize=new Size(20,20),ColorDepth=ColorDepth.Depth32Bit};
            // The single icon at image index 0 is drawn for the one game row in DrawSubItem.
            using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("game.ico"))using(Icon icon=new Icon(s))games.SmallImageList.Images.Add(icon.ToBitmap());
            games.OwnerDraw=true;
            games.DrawColumnHeader+=(s,e)=>e.DrawDefault=true;
            // Owner draw fills the row background, draws the icon at 19 by 19 pixels and the name
            // with ellipsis, leaving 28 pixels at the left for the icon.
            games.DrawSubItem+=(s,e)=>{Rectangle b=e.Bounds;using(SolidBrush brush=new SolidBrush(e.Item.Selected?Color.FromArgb(66,81,104):side.BackColor))
            e.Graphics.FillRectangle(brush,b);
            e.Graphics.DrawImage(games.SmallImageList.Images[0],b.X+4,b.Y+1,19,19);
            TextRenderer.DrawText(e.Graphics,e.Item.Text,Font,new Rectangle(b.X+28,b.Y,b.Width-29,b.Height),ink,TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter);};
            noMatches.ForeColor=muted;noMatches.AutoEllipsis=true;
            search.TextChanged+=(s,e)=>UpdateGameList(accountState.owned);
            // Activating the game row opens the library page, unless navigation is locked.
            games.ItemActivate+=(s,e)=>{if(!NavigationLocked)ShowPage(0);};
            viewport.AutoScroll=true;viewport.Controls.Add(content);content.BackColor=surface;
            // All library and account page controls share the content panel; ShowPage decides
            // which of them are visible for the current page.
            content.Controls.AddRange(new Control[]{cover,meta,section,description,version,state,bar,input,action,play,commerceAction,backup,restore,discover,links,releaseCard,infoCard});
            cover.Image=Artwork("banner.jpg");cover.SizeMode=PictureBoxSizeMode.Zoom;cover.BackColor=rail;
            foreach(Button b in new[]{action,play,commerceAction,restore,backup})ButtonStyle(b);
            content.Controls.Add(actionStrip);actionStrip.Paint+=PaintStrip;
            actionStrip.Controls.AddRange(new Control[]{play,action});
            StripLabel(platformCaption,"PLATTFORM",true);StripLabel(platformValue,"Windows 64-Bit",false);
            StripLabel(versionCaption,"VERSION",true);StripLabel(version,"",false);
            StripLabel(lastCaption,"ZULETZT GESPIELT",true);StripLabel(lastValue,"",false);
            StripLabel(timeCaption,"SPIELZEIT",true);StripLabel(timeValue,"",false);
            RefreshHistory();
            ButtonStyle(settings);
            settings.Font=new Font("Segoe MDL2 Assets",15);
            settings.Text="\uE713";
            settings.AccessibleName="Spieleinstellungen";
            hints.SetToolTip(settings,settings.AccessibleName);
            settings.Click+=(s,e)=>GameSettings();
            actionStrip.Controls.Add(settings);
            play.BackColor=Color.FromArgb(76,139,38);play.Font=new Font("Segoe UI",15,FontStyle.Bold);commerceAction.BackColor=accent;commerceAction.ForeColor=rail;
            // Until Check finds a release, the action button only offers a version check; Check
            // changes its text.
            action.Text="Version prüfen";Link(discover,actionStrip,"Zum Shop",CatalogPage);discover.BackColor=accent;discover.ForeColor=rail;
            Link(shopLink,links,"Shopseite",ProductPage);Link(libraryLink,links,"Bibliothek",0);
            Link(redeem,footer,"＋  Spiele-Key einlösen",2);
            footer.Controls.Add(state);state.ForeColor=muted;state.TextAlign=ContentAlignment.MiddleRight;state.AutoEllipsis=true;
            state.TextChanged+=(s,e)=>hints.SetToolTip(state,state.Text);
            links.BackColor=Color.FromArgb(47,53,63);infoCard.BackColor=releaseCard.BackColor=Color.FromArgb(48,54,64);
            activityHeading.Text="AKTIVITÄT";detailsHeading.Text="SPIELDETAILS";
            foreach(Label label in new[]{activityHeading,detailsHeading})
            {
                label.Font=new Font("Segoe UI",10);
                label.ForeColor=muted;
                content.Controls.Add(label);
            }
            {Button shortcut=new Button();Link(shortcut,links,"Guthaben & Keys",2);shortcut.SetBounds(218,4,150,30);
            shopLink.SetBounds(4,4,104,30);libraryLink.SetBounds(110,4,105,30);
            truck.Image=Artwork("truck.jpg");truck.SizeMode=PictureBoxSizeMode.Zoom;
            releaseCard.Controls.AddRange(new Control[]{truck,releaseTitle,releaseText});
            releaseTitle.Text="Transport-Lkw und Forst-Pickup";releaseTitle.Font=new Font("Segoe UI",13);releaseTitle.AutoEllipsis=true;
            releaseText.Text="Fuhrpark   /   Außenposten Nord\n\nDer Lkw nimmt acht Spieler mit. Im Pickup seid ihr zu zweit unterwegs.";releaseText.ForeColor=muted;
            facts.Text="Windows 64-Bit\nKoop für 1–8 Spieler\nSelroRel Studios";facts.ForeColor=muted;infoCard.Controls.Add(facts);
            section.Font=new Font("Segoe UI",22,FontStyle.Bold);section.UseMnemonic=false;description.ForeColor=meta.ForeColor=version.ForeColor=muted;meta.TextAlign=ContentAlignment.MiddleLeft;
            input.MaxLength=100;input.AccessibleName="Gutschein oder Spiele-Key";input.BackColor=raised;input.ForeColor=ink;
            // BuildStorefront and BuildNavigation run after the library controls exist.
            // desktopReady is set last so LayoutDesktop only runs on a complete form.
            backup.Text="Kontoschlüssel sichern";restore.Text="Konto mit Schlüssel wechseln";BuildStorefront();BuildNavigation(menu);Resize+=(s,e)=>LayoutDesktop();desktopReady=true;}
        }
        /// <summary>
        /// The sidebar has at most one entry. An empty search matches because IndexOf of an empty
        /// string returns 0. The row is only added when the list is empty so an existing selection
        /// survives repeated calls.
        /// </summary>
        private void UpdateGameList(bool owned)
        {
            bool nameMatches="PelneNor".IndexOf(search.Text.Trim(),StringComparison.CurrentCultureIgnoreCase)>=0;
            if(owned&&nameMatches&&(!installedOnly||Store.Installed()!=null))
            {if(games.Items.Count==0)games.Items.Add("PelneNor",0).Selected=true;}
            else games.Items.Clear();
            // The count shows ownership (1 or 0), not the filtered result, and the empty message
            // distinguishes "no match" from "empty library".
            gamesHeading.Text="ALLE SPIELE   ("+(owned?1:0)+")";
            noMatches.Visible=games.Items.Count==0;
            noMatches.Text=owned?"Kein passendes Spiel.":"Deine Bibliothek ist leer.";
        }
        /// <summary>
        /// Sizes every control from the client size and the current page. Storefront pages are
        /// handed to SizeStorefront; the rest lays out the library or account content.
        /// </summary>
        private void LayoutDesktop()
        {
            if(!desktopReady)return;
            // The sidebar only exists on the library page and is a sixth of the width clamped to
            // 210–300 px: 1280 px gives 213, 2400 px gives 300. m is the x position of the first
            // tab.
            int w=ClientSize.Width,h=ClientSize.Height,sideW=page==0?Math.Min(300,Math.Max(210,w/6)):0,m=64;
            header.SetBounds(0,0,w,56);footer.SetBounds(0,h-32,w,32);navBack.SetBounds(6,23,27,28);navForward.SetBounds(34,23,27,28);
            // Tabs are sized to their text plus 30 px and placed left to right in the order shop,
            // library, account, 3 px apart. The product page highlights the shop tab because it
            // has no tab of its own.
            foreach(int i in new[]{1,0,2}){Button b=tabs[i];Size size=TextRenderer.MeasureText(b.Text,b.Font);int tw=size.Width+30;b.SetBounds(m,22,tw,30);m+=tw+3;}      int selected=page==ProductPage?CatalogPage:page;
            foreach(Button b in tabs)b.ForeColor=b==tabs[selected]?accent:ink;
            stripe.SetBounds(tabs[selected].Left+9,52,tabs[selected].Width-18,3);
            balance.SetBounds(w-245,4,221,28);
            side.SetBounds(0,56,sideW,h-56-32);
            searchBar.SetBounds(8,41,Math.Max(150,sideW-16),32);
            searchIcon.SetBounds(0,0,32,32);
            filterIcon.SetBounds(searchBar.Width-32,0,32,32);
            search.SetBounds(36,(32-search.PreferredHeight)/2,searchBar.Width-72,search.PreferredHeight);
            gamesHeading.SetBounds(10,83,200,21);
            // Minimum sizes keep the list usable even when the sidebar is hidden at width 0.
            games.SetBounds(1,107,Math.Max(120,sideW-3),Math.Max(60,side.Height-107));
            games.Columns[0].Width=games.Width-3;
            noMatches.SetBounds(10,108,Math.Max(120,sideW-20),40);noMatches.BringToFront();
            redeem.SetBounds(7,2,177,28);
            state.SetBounds(198,2,Math.Max(100,w-332),28);
            friendsButton.SetBounds(w-122,2,116,28);
            viewport.SetBounds(sideW+2,56,w-sideW-2,h-56-32);
            // Storefront pages replace the content panel, so the library and account layout below
            // is skipped for them.
            if(page==CatalogPage||page==ProductPage){SizeStorefront();return;}
            // The banner keeps an 1800:548 aspect: a 978 px viewport gives artH 978*548/1800 =
            // 297. Buttons take a quarter of the width, at most 184 px.
            int iw=viewport.ClientSize.Width,artH=iw*548/1800,actionY=artH+8,buttonW=Math.Min(184,iw/4);
            content.Size=new Size(iw,page==2?425:artH+302);
            cover.SetBounds(0,0,iw,artH);
            actionStrip.SetBounds(0,artH,iw,62);
            play.SetBounds(16,8,buttonW,44);
            discover.SetBounds(16,8,buttonW,44);
            bool playShown=play.Visible;
            action.SetBounds(playShown?buttonW+23:16,8,playShown?134:buttonW,44);
            // The statistics start right of the play and action buttons when both are shown,
            // otherwise right of a single button.
            int statsX=playShown&&accountState.owned?buttonW+174:buttonW+39;
            platformCaption.SetBounds(statsX,10,115,18);platformValue.SetBounds(statsX,29,115,22);
            versionCaption.SetBounds(statsX+130,10,110,18);version.SetBounds(statsX+130,29,125,24);
            // The two history fields share the room right of the statistics start, each at most
            // 164 px.
            int field=Math.Min(164,(iw-statsX-60)/2);
            lastCaption.SetBounds(statsX,9,field,18);lastValue.SetBounds(statsX,29,field,22);
            timeCaption.SetBounds(statsX+field,9,field,18);timeValue.SetBounds(statsX+field,29,field,22);
            settings.SetBounds(iw-51,13,36,36);
            bar.SetBounds(0,artH+58,iw,4);bar.BringToFront();
            links.SetBounds(14,artH+66,iw-28,38);
            // The release card takes 64% of the width minus margins and the facts card takes the
            // rest; both sit 145 px below the banner.
            int left=(iw-44)*64/100,itemY=artH+145;
            activityHeading.SetBounds(15,itemY-25,left,22);
            detailsHeading.SetBounds(left+30,itemY-25,iw-left-46,22);
            releaseCard.SetBounds(14,itemY,left,143);
            infoCard.SetBounds(left+29,itemY,iw-left-43,143);
            int truckW=Math.Min(210,left/3);
            truck.SetBounds(10,8,truckW,126);releaseTitle.SetBounds(truckW+20,12,left-truckW-32,40);
            releaseText.SetBounds(truckW+20,56,left-truckW-32,84);
            facts.SetBounds(15,18,iw-left-69,108);
            section.SetBounds(28,26,iw-56,60);description.SetBounds(30,98,Math.Min(620,iw-60),63);
            input.SetBounds(30,177,Math.Min(540,iw-60),30);backup.SetBounds(30,284,220,40);restore.SetBounds(262,284,302,40);
            commerceAction.BringToFront();
            // On the account page the commerce button sits below the code field; elsewhere it
            // takes the play button's place in the strip.
            commerceAction.SetBounds(page==2?30:15,page==2?222:actionY,page==2?210:buttonW,47);
        }
        /// <summary>
        /// Renders the footer button's glyph into a 24 by 18 bitmap once and disposes it together
        /// with the button.
        /// </summary>
        private void BuildFriends()
        {
            ButtonStyle(friendsButton);
            friendsButton.BackColor=rail;
            friendsButton.Text="Freunde";
            friendsButton.TextImageRelation=TextImageRelation.ImageBeforeText;
            {
                Bitmap glyph=new Bitmap(24,18);
                using(Graphics graphics=Graphics.FromImage(glyph))
                using(Font font=new Font("Segoe MDL2 Assets",12))
                TextRenderer.DrawText(graphics,"\uE716",font,new Point(0,0),muted,TextFormatFlags.NoPadding);
                friendsButton.Image=glyph;
                friendsButton.Disposed+=(s,e)=>glyph.Dispose();
            }
            friendsButton.Click+=(s,e)=>OpenFriends();
            footer.Controls.Add(friendsButton);
        }
        /// <summary>
        /// Each click creates a new dialog, shows it modally and disposes it, so no roster state is
        /// kept between openings.
        /// </summary>
        private void OpenFriends()
        {
            using(FriendsWindow window=new FriendsWindow(this))
            window.ShowDialog(this);
        }
        /// <summary>
        /// Navigation is blocked during purchases or sign-in and during installs; a plain version
        /// check (busy and checking) leaves it free.
        /// </summary>
        private bool NavigationLocked { get { return shopping||(busy&&!checking); } }
        /// <summary>
        /// Builds all controls through BuildLibrary and then attaches the form-level behaviour: the
        /// action and play buttons, history refresh, the startup sequence and close handling.
        /// </summary>
        public Launcher()
        {
            BuildLibrary();
            // The same button runs a check while no release is pending and a download once Check
            // has set latest.
            action.Click+=async(s,e)=>{if(latest==null)await Check();else
                await Download();};play.Click+=(s,e)=>{if(Store.Installed()!=null){Process.Start(Store.App,"--play");WindowState=FormWindowState.Minimized;}};
            Activated+=(s,e)=>RefreshHistory();
            // Every 15 seconds the history labels are refreshed, but only on the library page and
            // while the window is not minimized.
            System.Windows.Forms.Timer historyTimer=new System.Windows.Forms.Timer{Interval=15000};
            historyTimer.Tick+=(s,e)=>{if(page==0&&WindowState!=FormWindowState.Minimized)RefreshHistory();};
            historyTimer.Start();Disposed+=(s,e)=>historyTimer.Dispose();
            // The form is disabled while LauncherUpdates.StartIfNew runs. Closing the form cancels
            // that call through the local token source, and a true result closes this launcher.
            // Any exception is swallowed so the normal check still runs.
            Shown+=async(s,e)=>{
                using(CancellationTokenSource lifetime=new CancellationTokenSource())
                {
                    FormClosedEventHandler closed=(sender,args)=>lifetime.Cancel();
                    FormClosed+=closed;
                    try
                    {
                        Enabled=false;
                        if(await LauncherUpdates.StartIfNew(lifetime.Token)){Enabled=true;Close();return;}
                    }
                    catch(Exception){}
                    finally{FormClosed-=closed;if(!IsDisposed)Enabled=true;}
                }
                if(IsDisposed)return;
                await Check();
                if(!IsDisposed)timer.Start();
            };
            // A close during Check or Download is refused and the shared token is cancelled
            // instead; those methods call Close themselves once they see the cancellation. Without
            // a running operation the 30-minute timer is stopped.
            timer.Tick+=async(s,e)=>await Check();FormClosing+=(s,e)=>{if(busy){cancel.Cancel();e.Cancel=true;state.Text="Vorgang wird beendet …";}else timer.Stop();};
        }
        /// <summary>
        /// Refreshes account state and release information. It returns at once when another
        /// operation or a purchase is running. All outcomes set state text and the action label,
        /// and the finally block always unlocks and redraws the page.
        /// </summary>
        private async Task Check()
        {
            if(busy||shopping)return;busy=checking=true;ShowPage(page);action.Enabled=false;
            string installed=Store.Installed();play.Enabled=installed!=null;
            version.Text=installed==null?"Ausstehend":installed;state.Text="Nach einer neuen Version suchen …";
            try
            {
                accountState=await Membership.Request<AccountState>("account",null);
                latest=null;
                // Without ownership no release is looked up, and latest stays null so the action
                // button cannot start a download.
                if(!accountState.owned)
                {
                    state.Text="Zum Spielen PelneNor kaufen oder einen Produkt-Key einlösen.";
                    return;
                }
                Exception miss=null;
                Release found=null;
                // Origins are tried in order and the first that answers wins. Only
                // HttpRequestException moves on to the next origin; errors from Store.Verify or
                // cancellation end the check directly.
                foreach(string source in Store.Origins)try
                {
                    found=Store.Verify(Encoding.UTF8.GetString(await Store.Fetch(source+"/api/library/releases/latest.json",100000,cancel.Token)));
                    origin=source;
                    break;
                }
                catch(HttpRequestException error){miss=error;}
                // If every origin failed, the last HTTP error is reported; with no origins at all
                // a generic IOException is used.
                if(found==null)throw miss??new IOException("Versionsdienst nicht erreichbar.");
                // A release is offered when nothing is installed or its version is higher, e.g.
                // found 1.2.0 against installed 1.1.5. A malformed version string makes the
                // Version constructor throw into the catch below.
                latest=installed==null||new Version(found.version)>new Version(installed)?found:null;
                if(latest!=null&&installed!=null&&WindowState==FormWindowState.Minimized)
                    WindowState=FormWindowState.Normal;
                // Size is shown in whole MiB using integer division: 157,286,400 bytes become 150
                // MiB.
                state.Text=latest==null?"Dein Spiel ist aktuell.":(installed==null?"Bereit zur Installation":"Neue Version verfügbar")+"   "+latest.version+"   ·   "+(latest.size/1048576)+" MiB";
                action.Text=latest==null?"Erneut prüfen":(installed==null?"Installieren":"Aktualisieren");
            }
            catch(Exception error){latest=null;accountState=new AccountState();state.Text="Versionsprüfung fehlgeschlagen. "+error.Message;action.Text="Erneut versuchen";}
            finally
            {
                action.Enabled=true;busy=checking=false;ShowPage(page);
                // A close requested during the check was refused by FormClosing, so it is carried
                // out now that busy is false.
                if(cancel.IsCancellationRequested)Close();
            }
        }
        /// <summary>
        /// Installs the release found by the last check. It requires ownership and a pending
        /// release, and copies latest to a local first so the worker keeps the same release even if
        /// the field changes.
        /// </summary>
        private async Task Download()
        {
            if(busy||shopping||latest==null||!accountState.owned)return;busy=true;ShowPage(page);action.Enabled=play.Enabled=false;Release release=latest;
            // Store.Install runs on a thread-pool thread; its progress callbacks are marshalled to
            // the UI thread through BeginInvoke before touching the bar and status label.
            try{await Task.Run(()=>Store.Install(release,origin,(n,msg)=>BeginInvoke(new Action(()=>{bar.Value=n;state.Text=msg;})),cancel.Token));latest=null;}
            catch(Exception error){state.Text="Installation unterbrochen. "+error.Message;action.Text="Erneut versuchen";busy=false;ShowPage(page);action.Enabled=true;play.Enabled=Store.Installed()!=null;if(cancel.IsCancellationRequested)Close();return;}
            // After success busy is cleared and Check runs again, which reloads the installed
            // version and normally reports the game as up to date.
            busy=false;await Check();
        }
        /// <summary>
        /// Entry point. It handles the helper modes --play, --finish-remove and
        /// --after-launcher-update first; all other cases run under a named mutex so only one
        /// launcher window exists.
        /// </summary>
        [STAThread] private static void Main(string[] args)
        {
            ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
            // The mutex is owned only when created is true; a second instance shows a message
            // instead of opening. Inside it --uninstall removes the game, otherwise the installed
            // version is registered, --migrate moves the legacy entry, and the form runs.
            try{if(args.Length==1&&args[0]=="--play")Store.PlaySession();else if(args.Length==2&&args[0]=="--finish-remove")Store.FinishRemove(int.Parse(args[1]));else if(args.Length==2&&args[0]=="--after-launcher-update"&&!LauncherUpdates.WaitForPrevious(args[1]))return;
                else using(Mutex mutex=new Mutex(true,@"Local\SelroRel.PelneNor.Launcher",out bool created)){if(!created){MessageBox.Show(args.Length==1&&args[0]=="--migrate"?"Schließe den bisherigen Launcher und starte den Update-Assistenten erneut.":"Der Launcher ist bereits geöffnet.","PelneNor");return;}if(args.Length==1&&args[0]=="--uninstall")Store.Remove();else{Store.Register(Store.Installed());if(args.Length==1&&args[0]=="--migrate")LauncherUpdates.MigrateLegacyEntry();Application.Run(new Launcher());}}}
            catch(Exception error){MessageBox.Show(error.Message,"PelneNor",MessageBoxButtons.OK,MessageBoxIcon.Error);}
        }
        /// <summary>
        /// Formats cents with German separators: 899 becomes "8,99 €".
        /// </summary>
        private static string Euro(int cents){return(cents/100M).ToString("0.00",CultureInfo.GetCultureInfo("de-DE"))+" €";}
        /// <summary>
        /// Flat look shared by nearly every button. UseMnemonic is off so an ampersand in a label
        /// is shown as written.
        /// </summary>
        private void ButtonStyle(Button button)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.UseMnemonic=false;
            button.BackColor = raised;
            button.ForeColor = ink;
            button.Cursor = Cursors.Hand;
        }
        /// <summary>
        /// Finishes construction. The sign-in and sign-out buttons are created here because only
        /// this method needs them, and their visibility delegate is stored for ShowPage.
        /// </summary>
        private void BuildLibrary()
        {
            BuildDesktop();
            BuildFriends();
            Button signIn=new Button();ButtonStyle(signIn);signIn.SetBounds(30,340,260,42);signIn.Text="Mit SelroRel anmelden";content.Controls.Add(signIn);
            Button signOut=new Button();ButtonStyle(signOut);signOut.SetBounds(310,340,160,42);signOut.Text="Abmelden";content.Controls.Add(signOut);
            // Sign-in shows on the account page; sign-out only there and only when AccountLogin
            // reports a signed-in user.
            Action visibility=delegate{signIn.Visible=page==2;signOut.Visible=page==2&&AccountLogin.SignedIn;};
            accountLoginVisibility=visibility;
            visibility();
            signIn.Click+=async delegate(object sender,EventArgs args)
            {
                if(shopping||busy)return;
                // Yes migrates local library, friends and balance, No signs in without migrating,
                // and Cancel aborts before anything is locked.
                DialogResult migrate=MessageBox.Show("Bisherige Bibliothek, Freunde und Guthaben dieses PCs übernehmen? Für ein bereits verknüpftes oder neues Konto wähle Nein.","SelroRel - Launcher",MessageBoxButtons.YesNoCancel);
                if(migrate==DialogResult.Cancel)return;
                // shopping locks other actions during the login; it is cleared in finally, and the
                // account is reloaded afterwards in both the success and failure case.
                shopping=true;
                try{await AccountLogin.Login(migrate==DialogResult.Yes);}
                catch(Exception error){MessageBox.Show(error.Message,"SelroRel - Launcher");}
                finally{shopping=false;visibility();}
                await Check();
            };
            signOut.Click+=async delegate(object sender,EventArgs args)
            {
                if(shopping||busy)return;
                // The account state is reset right away so the page does not show the signed-out
                // account's ownership while Check runs.
                AccountLogin.SignOut();accountState=new AccountState();visibility();await Check();
            };
            // Writes the value returned by Membership.Secret to the chosen text file; nothing is
            // written when the dialog is cancelled.
            backup.Click+=delegate(object sender,EventArgs args)
            {
                using(SaveFileDialog file=new SaveFileDialog{FileName="SelroRel-Kontoschluessel.txt",Filter="Textdatei|*.txt",Title="Privaten Kontoschlüssel sicher aufbewahren"})
                if(file.ShowDialog()==DialogResult.OK)File.WriteAllText(file.FileName,Membership.Secret());
            };
            restore.Click+=async delegate(object sender,EventArgs args)
            {
                using(OpenFileDialog file=new OpenFileDialog())
                {
                file.Filter="Kontoschlüssel|*.txt";
                if(file.ShowDialog()!=DialogResult.OK)return;
                try
                {
                    // The key file is read and trimmed before the confirmation, so a read error is
                    // reported in the status bar without switching accounts.
                    string key=File.ReadAllText(file.FileName).Trim();
                    if(MessageBox.Show("Konto wechseln? Sichere zuvor den Schlüssel des aktuellen Kontos, damit du später darauf zugreifen kannst.","SelroRel - Launcher",MessageBoxButtons.OKCancel)!=DialogResult.OK)return;
                    // After saving the new key the cached account is discarded and Check loads the
                    // new account.
                    Membership.Save(key);accountState=new AccountState();await Check();
                }
                catch(Exception error){state.Text=error.Message;}
                }
            };
            commerceAction.Click+=async(s,e)=>await Commerce();
            play.Text="▶   Spielen";play.AccessibleName="Spielen";
            // Signed-in users start in the library; everyone else starts on the account page where
            // sign-in is offered.
            ShowPage(AccountLogin.SignedIn?0:2);
        }
        /// <summary>
        /// Central page switch. Every state change calls it to update visibility, enabled flags and
        /// texts, record history, and lay out again. Scrolling resets only when the page actually
        /// changes.
        /// </summary>
        private void ShowPage(int selected)
        {
            if(selected!=page)viewport.AutoScrollPosition=Point.Empty;
            page=selected;
            if(accountLoginVisibility!=null)accountLoginVisibility();
            // Records the page in the back/forward history, or only updates the arrows while
            // Travel is replaying it.
            RememberPage(page);
            bool redemption=page==2,library=page==0,installed=Store.Installed()!=null;
            bool owns=accountState.owned;
            UpdateGameList(owns);
            // While navigation is locked all tabs are disabled; the next ShowPage after the lock
            // clears enables them again.
            foreach(Button button in tabs)button.Enabled=!NavigationLocked;
            balance.Text=Euro(accountState.balance)+" Guthaben";
            input.Visible=backup.Visible=restore.Visible=redemption;
            input.Enabled=backup.Enabled=restore.Enabled=!busy&&!shopping;
            actionStrip.Visible=activityHeading.Visible=detailsHeading.Visible=cover.Visible=releaseCard.Visible=infoCard.Visible=links.Visible=!redemption;
            side.Visible=library;
            section.Visible=redemption;section.Text="Guthaben & Keys";
            description.Visible=redemption;
            description.Text="Gutschein oder Spiele-Key einlösen. Sichere deinen Kontoschlüssel, um Guthaben und Bibliothek auf einem anderen PC zu öffnen.";
            // Play is shown only on the library page, for an owned game, when
            // Store.SupportsLicensedLaunch accepts the installed version.
            play.Visible=library&&owns!=false&&Store.SupportsLicensedLaunch(Store.Installed());
            play.Enabled=play.Visible&&!busy&&!shopping;
            action.Visible=library&&accountState.owned;action.Enabled=!busy&&!shopping;
            action.BackColor=installed?raised:Color.FromArgb(32,113,127);
            discover.Visible=library&&!owns;
            commerceAction.Visible=!library;
            // On non-library pages the commerce button is enabled for redeeming codes or for
            // buying when the game is not yet owned.
            commerceAction.Enabled=!shopping&&!busy&&(redemption||!accountState.owned);
            commerceAction.Text=redemption?"Code einlösen":accountState.owned?"In deiner Bibliothek":"Für 8,99 € kaufen";
            lastCaption.Visible=lastValue.Visible=timeCaption.Visible=timeValue.Visible=settings.Visible=library;
            platformCaption.Visible=platformValue.Visible=!library;
            versionCaption.Visible=version.Visible=false;
            bar.Visible=library&&busy;
            // The status text is replaced only when nothing is running and the page is not the
            // library, so progress and version messages survive page changes.
            if(!busy&&!shopping&&page!=0)state.Text=redemption?"":accountState.owned?"Du besitzt PelneNor.":"8,99 € Gesamtpreis · Einmalkauf mit Guthaben";
            meta.Text=redemption?"":installed?"AUF DIESEM PC   /   "+Store.Installed():accountState.owned?"LIZENZ   /   In deiner Bibliothek":"PLATTFORM   /   Windows 64-Bit";
            meta.Visible=false;
            // Storefront pages swap content for the storefront panel before LayoutDesktop sizes
            // the visible surface.
            ShowStorefront(page==CatalogPage||page==ProductPage);
            LayoutDesktop();
        }
        /// <summary>
        /// Buys the game or redeems the code in the input field, depending on the page. Only a
        /// purchase shows the confirmation dialog; cancelling it returns before anything is locked.
        /// </summary>
        private async Task Commerce()
        {
            if(busy||shopping)return;bool code=page==2;if(!code)using(Form confirm=new Form{Text="Bestellung prüfen",ClientSize=new Size(500,245),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false})
            {Label copy=new Label{Text="PelneNor für Windows · Digitale Spiellizenz\nGesamtpreis 8,99 € · Einmalige Zahlung mit Guthaben\nAnbieter: SelroRel Community\nDownload nach Freischaltung in der Bibliothek."};copy.SetBounds(18,18,460,100);LinkLabel terms=new LinkLabel{Text="Kaufbedingungen und Widerruf"};terms.SetBounds(18,122,410,30);terms.LinkClicked+=(sender,args)=>Store.Open(Store.Origins[0]+"/kaufbedingungen");Button pay=new Button{Text="Zahlungspflichtig kaufen",DialogResult=DialogResult.OK};pay.SetBounds(18,175,245,44);Button cancel=new Button{Text="Abbrechen",DialogResult=DialogResult.Cancel};cancel.SetBounds(282,175,165,44);confirm.Controls.AddRange(new Control[]{copy,terms,pay,cancel});confirm.CancelButton=cancel;if(confirm.ShowDialog(this)!=DialogResult.OK)return;}shopping=true;ShowPage(page);
            string result;
            // Redemption sends the entered code; a purchase sends a fixed product string. The
            // input is cleared only after the request succeeded, and the server response replaces
            // accountState.
            try{accountState=await Membership.Request<AccountState>(code?"redeem":"buy",code?input.Text:"pelnenor:899:EUR");input.Clear();result=code?"Code eingelöst.":"Kauf abgeschlossen. Bestellnummer "+accountState.order.id;}
            catch(Exception error){result=error.Message;}
            // shopping is cleared before Check so that Check is not skipped; the result message is
            // written after Check so Check's own status text does not hide it.
            shopping=false;await Check();state.Text=result;
        }
        private void StoreLabel(Label label,Control parent,string text,int size,Color color,FontStyle style)
        {
            label.Text=text;label.ForeColor=color;label.Font=new Font("Segoe UI",size,style);
            label.BackColor=Color.Transparent;label.AutoEllipsis=true;parent.Controls.Add(label);
        }
        /// <summary>
        /// Creates a gallery arrow on the product panel; the tooltip and accessible name use the
        /// same text.
        /// </summary>
        private void GalleryButton(Button button,string symbol,string name,Action click)
        {
            ButtonStyle(button);button.BackColor=Color.FromArgb(39,59,76);button.ForeColor=accent;button.Font=new Font("Segoe MDL2 Assets",10);
            button.Text=symbol;button.AccessibleName=name;hints.SetToolTip(button,name);
            button.Click+=(s,e)=>click();product.Controls.Add(button);
        }
        /// <summary>
        /// Wraps the index into the four shots: -1 becomes (−1+4)%4 = 3 and 4 becomes 0. It then
        /// updates the large image, caption and thumbnail borders.
        /// </summary>
        private void SelectShot(int index)
        {
            selectedShot=(index+shots.Length)%shots.Length;gallery.SelectImage(galleryImages[selectedShot]);gallery.AccessibleName=shotNames[selectedShot];
            shotCaption.Text=shotNames[selectedShot]+"    ·    "+(selectedShot+1)+" / "+shots.Length;
            for(int n=0;n<thumbs.Length;n++){thumbs[n].FlatAppearance.BorderSize=n==selectedShot?3:1;
            thumbs[n].FlatAppearance.BorderColor=n==selectedShot?accent:Color.FromArgb(71,83,98);}
        }
        /// <summary>
        /// Shows one gallery image in the catalog feature and outlines its thumbnail in accent.
        /// </summary>
        private void PreviewFeature(int shot)
        {
            featuredArt.Image=galleryImages[shot];
            for(int n=0;n<featuredThumbs.Length;n++)featuredThumbs[n].FlatAppearance.BorderColor=n==shot?accent:rail;
        }
        /// <summary>
        /// Builds the catalog page inside the storefront. It reuses galleryImages, so
        /// BuildStorefront must load them before calling it.
        /// </summary>
        private void BuildCatalog()
        {
            storefront.Controls.Add(catalog);catalog.BackColor=storefront.BackColor;
            StoreLabel(catalogTitle,catalog,"Angesagt und empfohlen",16,ink,FontStyle.Bold);
            catalogLogo=Artwork("wordmark.png");featuredArt.BackColor=rail;
            featuredArt.SizeMode=PictureBoxSizeMode.Zoom;featuredArt.Cursor=Cursors.Hand;
            featuredArt.AccessibleName="PelneNor – Shopseite öffnen";
            // Keep composition in paint, where panel dimensions are known.
            featuredArt.Paint+=(sender,e)=>{
                Rectangle r=featuredArt.ClientRectangle;
                if(r.Width<1||r.Height<1)return;
                using(LinearGradientBrush dim=new LinearGradientBrush(r,Color.Transparent,Color.FromArgb(155,9,16,24),90F))
                e.Graphics.FillRectangle(dim,r);
                int targetW=r.Width*40/100;int targetH=targetW*catalogLogo.Height/catalogLogo.Width;
                e.Graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;
                e.Graphics.DrawImage(catalogLogo,new Rectangle(24,r.Height-targetH-20,targetW,targetH));
            };
            featuredArt.Disposed+=(sender,e)=>catalogLogo.Dispose();
            featuredArt.Click+=(sender,e)=>Visit(ProductPage);
            catalog.Controls.Add(featuredArt);catalog.Controls.Add(featuredCopy);
            featuredCopy.BackColor=Color.FromArgb(26,43,59);
            StoreLabel(featuredTitle,featuredCopy,"PelneNor",20,ink,FontStyle.Bold);
            StoreLabel(featuredDetails,featuredCopy,"Online-Koop   ·   Rollenspiel",10,accent,FontStyle.Bold);
            StoreLabel(catalogFacts,featuredCopy,"Bergt gemeinsam den Datenkoffer am Außenposten Nord und bringt ihn zur Basis zurück.\n\nSelroRel Studios\nWindows 64-Bit   ·   1–8 Spieler",10,ink,FontStyle.Regular);
            StoreLabel(featuredPrice,featuredCopy,"8,99 €",14,ink,FontStyle.Regular);
            for(int n=0;n<featuredThumbs.Length;n++)
            {
                int shot=n;Button button=new Button();featuredThumbs[n]=button;ButtonStyle(button);
                button.BackgroundImage=galleryImages[shot];button.BackgroundImageLayout=ImageLayout.Zoom;
                button.BackColor=rail;button.AccessibleName=shotNames[shot];
                hints.SetToolTip(button,shotNames[shot]);
                button.FlatAppearance.BorderSize=2;button.Click+=(sender,e)=>PreviewFeature(shot);
                catalog.Controls.Add(button);
            }
            PreviewFeature(0);ButtonStyle(openProduct);openProduct.BackColor=Color.FromArgb(43,96,132);
            openProduct.ForeColor=Color.White;openProduct.Text="Zur Shopseite  →";
            openProduct.Click+=(sender,e)=>Visit(ProductPage);featuredCopy.Controls.Add(openProduct);
            StoreLabel(guideHeading,catalog,"Spielwissen",15,ink,FontStyle.Bold);
            for(int n=0;n<guideLinks.Length;n++)
            {
                // The first guide link opens the "fahrzeuge" anchor on the wiki of the first
                // origin, the second "sitzungen".
                string anchor=n==0?"fahrzeuge":"sitzungen";
                Button link=new Button();guideLinks[n]=link;ButtonStyle(link);
                // Each link gets its own 112 by 63 scaled copy of a gallery image, which is
                // disposed with the button rather than with galleryImages.
                link.Image=new Bitmap(galleryImages[n==0?2:1],112,63);
                link.Disposed+=(sender,e)=>link.Image.Dispose();
                link.ImageAlign=ContentAlignment.MiddleLeft;link.TextAlign=ContentAlignment.MiddleLeft;
                link.TextImageRelation=TextImageRelation.ImageBeforeText;
                link.BackColor=featuredCopy.BackColor;link.Text=n==0?"   Fahrzeuge und Sitze":"   Zusammen spielen";
                link.Click+=(sender,e)=>Store.Open(Store.Origins[0]+"/wiki#"+anchor);
                catalog.Controls.Add(link);
            }
        }
        /// <summary>
        /// Lays out the catalog centered at left with width inner. With inner 1000 the feature is
        /// 650 by 365, thumbnails are min(118, 632/4) = 118 by 66, and the storefront height
        /// follows the catalog.
        /// </summary>
        private void SizeCatalog(int w,int inner,int left)
        {
            int featureW=inner*65/100,featureH=featureW*9/16;
            int featureY=58,featureThumbY=featureY+featureH+6,gap=5;
            int thumbW=Math.Min(118,(featureW-18)/featuredThumbs.Length),thumbH=thumbW*9/16;
            int guideTop=featureThumbY+thumbH+25;
            catalog.SetBounds(left,0,inner,guideTop+130);
            catalogTitle.SetBounds(0,14,inner,36);
            featuredArt.SetBounds(0,featureY,featureW,featureH);
            featuredCopy.SetBounds(featureW,featureY,inner-featureW,featureH);
            featuredTitle.SetBounds(16,14,inner-featureW-32,40);
            featuredDetails.SetBounds(17,58,inner-featureW-34,28);
            catalogFacts.SetBounds(17,92,inner-featureW-34,Math.Max(18,featureH-157));
            for(int n=0;n<featuredThumbs.Length;n++)featuredThumbs[n].SetBounds(n*(thumbW+gap),featureThumbY,thumbW,thumbH);
            featuredPrice.SetBounds(17,featureH-56,78,40);
            openProduct.SetBounds(inner-featureW-152,featureH-57,136,39);
            guideHeading.SetBounds(0,guideTop,inner,32);
            // The two guide links split the width in half with a 12 px gap between them.
            for(int n=0;n<guideLinks.Length;n++)guideLinks[n].SetBounds(n*((inner+12)/2),guideTop+38,(inner-12)/2,66);
            storefront.SetBounds(0,0,w,catalog.Height);
        }
        /// <summary>
        /// Builds the product page and then the catalog. The images loaded in the thumbnail loop
        /// must exist before SelectShot(0) and BuildCatalog use them.
        /// </summary>
        private void BuildStorefront()
        {
            viewport.Controls.Add(storefront);storefront.BackColor=Color.FromArgb(24,39,54);
            storefront.Controls.Add(product);product.BackColor=storefront.BackColor;
            StoreLabel(productPath,product,"Shop   ›   Koop   ›   PelneNor",9,muted,FontStyle.Regular);
            StoreLabel(productTitle,product,"PelneNor",23,ink,FontStyle.Regular);
            product.Controls.Add(gallery);product.Controls.Add(gameInfo);
            gameInfo.BackColor=Color.FromArgb(22,31,42);gameInfo.Controls.Add(capsule);capsule.Image=cover.Image;
            capsule.SizeMode=PictureBoxSizeMode.Zoom;capsule.BackColor=rail;
            StoreLabel(productCopy,gameInfo,"Fahrt gemeinsam zum Außenposten Nord, versorgt den Verletzten und bringt den Datenkoffer zurück zum Stützpunkt.",11,ink,FontStyle.Regular);
            StoreLabel(studioLine,gameInfo,"ENTWICKLER\nSelroRel Studios",10,muted,FontStyle.Regular);
            StoreLabel(genreLine,gameInfo,"Koop für 1–8 Spieler   ·   Windows 64-Bit",10,accent,FontStyle.Regular);
            StoreLabel(shotCaption,product,"",10,muted,FontStyle.Regular);
            GalleryButton(previousImage,"\uE76B","Vorheriges Bild",delegate{SelectShot(selectedShot-1);});
            GalleryButton(nextImage,"\uE76C","Nächstes Bild",delegate{SelectShot(selectedShot+1);});
            for(int n=0;n<thumbs.Length;n++)
            {
                Button thumb=new Button();thumbs[n]=thumb;ButtonStyle(thumb);
                galleryImages[n]=Artwork("store-"+shots[n]+".jpg");thumb.BackgroundImage=galleryImages[n];
                thumb.BackgroundImageLayout=ImageLayout.Zoom;thumb.BackColor=rail;
                thumb.AccessibleName=shotNames[n];
                hints.SetToolTip(thumb,shotNames[n]);
                int index=n;thumb.Click+=(s,e)=>SelectShot(index);
                product.Controls.Add(thumb);
            }
            SelectShot(0);
            BuildCatalog();
            product.Controls.Add(buyStrip);
            buyStrip.BackColor=Color.FromArgb(51,70,88);
            StoreLabel(offerTitle,buyStrip,"PelneNor",15,ink,FontStyle.Regular);
            StoreLabel(offerTerms,buyStrip,"Windows · Digitale Spiellizenz · Einmaliger Kauf",9,muted,FontStyle.Regular);
            ButtonStyle(storeBuy);storeBuy.BackColor=Color.FromArgb(83,126,37);storeBuy.ForeColor=Color.White;
            storeBuy.Font=new Font("Segoe UI",11,FontStyle.Bold);buyStrip.Controls.Add(storeBuy);
            // For owners the buy button leads to the library instead of starting a purchase.
            storeBuy.Click+=async(s,e)=>{if(accountState.owned){ShowPage(0);return;}await Commerce();};
            Disposed+=(s,e)=>{foreach(Image image in galleryImages)image.Dispose();};
        }
        /// <summary>
        /// Lays out storefront pages in a centered column at most 1140 px wide, keeping room for
        /// the vertical scroll bar. A 1000 px viewport with a 17 px bar gives available 983, inner
        /// 923, left 30, then mainW 627, sideW 284 and heroH 352.
        /// </summary>
        private void SizeStorefront()
        {
            int available=Math.Max(600,viewport.Width-SystemInformation.VerticalScrollBarWidth),inner=Math.Min(1140,available-60),left=(available-inner)/2;
            if(page==CatalogPage){SizeCatalog(available,inner,left);return;}
            int mainW=inner*68/100,sideW=inner-mainW-12,heroH=mainW*9/16;
            int productTop=83,thumbY=productTop+heroH+6,controlY=thumbY+59;
            int buyTop=controlY+46,total=buyTop+102;
            storefront.SetBounds(0,0,available,total);
            product.SetBounds(left,0,inner,storefront.Height);
            productPath.SetBounds(0,16,inner,20);productTitle.SetBounds(0,36,inner,43);
            gallery.SetBounds(0,productTop,mainW,heroH);
            // The side panel ends where the gallery controls end; the capsule keeps the banner's
            // 1800:548 aspect.
            gameInfo.SetBounds(mainW+12,productTop,sideW,controlY+30-productTop);int capH=sideW*548/1800;capsule.SetBounds(0,0,sideW,capH);
            productCopy.SetBounds(13,capH+12,sideW-26,100);studioLine.SetBounds(13,capH+118,sideW-26,49);
            genreLine.SetBounds(13,gameInfo.Height-55,sideW-26,49);
            int thumbW=Math.Min(126,(mainW-15)/4);
            for(int n=0;n<thumbs.Length;n++)thumbs[n].SetBounds(n*(thumbW+5),thumbY,thumbW,54);
            previousImage.SetBounds(0,controlY,34,27);nextImage.SetBounds(mainW-34,controlY,34,27);
            shotCaption.SetBounds(45,controlY+3,mainW-90,23);
            buyStrip.SetBounds(0,buyTop,inner,78);
            offerTitle.SetBounds(17,9,inner-265,32);offerTerms.SetBounds(18,45,inner-265,24);
            storeBuy.SetBounds(inner-229,19,212,42);
        }
        // Only storefront-capable destinations use the dynamic modern surface.
        private void ShowStorefront(bool active)
        {
            // Exactly one of storefront and content is visible, and inside the storefront exactly
            // one of catalog and product.
            storefront.Visible=active;
            content.Visible=!active;
            catalog.Visible=page==CatalogPage;
            product.Visible=page==ProductPage;
            viewport.BackColor=active?storefront.BackColor:surface;
            storeBuy.Text=accountState.owned?"Zur Bibliothek":"8,99 €   ·   Zum Kauf";
            storeBuy.Enabled=!busy&&!shopping;
        }
        private void Visit(int target)
        {
            if(NavigationLocked)return;
            ShowPage(target);
        }
        /// <summary>
        /// Adds a page to the history unless Travel is replaying it. Visiting a new page drops any
        /// forward entries, e.g. [0,1,3] with cursor 1 followed by a visit to 2 gives [0,1,2];
        /// repeating the current page adds nothing.
        /// </summary>
        private void RememberPage(int target)
        {
            if(!traveling)
            {
                if(cursor<0||destinations[cursor]!=target)
                {
                    destinations.RemoveRange(cursor+1,destinations.Count-cursor-1);
                    destinations.Add(target);cursor++;
                }
            }
            // The arrows are disabled while navigation is locked and at either end of the history.
            navBack.Enabled=!NavigationLocked&&cursor>0;
            navForward.Enabled=!NavigationLocked&&cursor+1<destinations.Count;
        }
        /// <summary>
        /// Moves the cursor by -1 or +1 and shows that page. traveling is reset in finally so an
        /// exception in ShowPage cannot leave history recording switched off.
        /// </summary>
        private void Travel(int direction)
        {
            int next=cursor+direction;
            if(NavigationLocked||next<0||next>=destinations.Count)return;
            cursor=next;traveling=true;
            try{ShowPage(destinations[cursor]);}finally{traveling=false;}
        }
        private void ConfigureArrow(Button arrow,string glyph,string label,int direction)
        {
            ButtonStyle(arrow);arrow.Text=glyph;arrow.AccessibleName=label;arrow.BackColor=rail;
            arrow.Font=new Font("Segoe MDL2 Assets",11);hints.SetToolTip(arrow,label);
            arrow.Click+=(s,e)=>Travel(direction);
            header.Controls.Add(arrow);
        }
        /// <summary>
        /// Menu actions are ignored while navigation is locked, checked at click time.
        /// </summary>
        private void AddMenuItem(ContextMenuStrip menu,string name,Action callback)
        {
            ToolStripItem item=menu.Items.Add(name);
            item.ForeColor=ink;
            item.Click+=(s,e)=>{if(!NavigationLocked)callback();};
        }
        /// <summary>
        /// Opens the menu below the tab after the pointer rests on it for 210 ms and closes it 130
        /// ms after the pointer has left both tab and menu. The Down key also opens it, and both
        /// timers and the menu are disposed with the tab.
        /// </summary>
        private void BindHoverMenu(Button owner,ContextMenuStrip menu)
        {
            System.Windows.Forms.Timer hover=new System.Windows.Forms.Timer{Interval=210},
                dismiss=new System.Windows.Forms.Timer{Interval=130};
            menu.Renderer=clientRenderer;
            menu.ShowImageMargin=false;menu.ShowCheckMargin=false;
            menu.Padding=new Padding(2,5,2,5);
            Action open=delegate
            {
                if(owner.Enabled&&!menu.Visible)
                    menu.Show(owner,new Point(0,owner.Height-1));
            };
            owner.MouseEnter+=(s,e)=>{dismiss.Stop();hover.Start();};
            owner.MouseLeave+=(s,e)=>{hover.Stop();if(menu.Visible)dismiss.Start();};
            // The pointer position is checked again when the delay ends, so a short pass over the
            // tab does not open the menu.
            hover.Tick+=(s,e)=>{hover.Stop();if(owner.ClientRectangle.Contains(owner.PointToClient(Cursor.Position)))open();};
            dismiss.Tick+=(s,e)=>{dismiss.Stop();Rectangle ownerArea=owner.ClientRectangle,
                menuArea=menu.ClientRectangle;if(!menuArea.Contains(menu.PointToClient(Cursor.Position))&&
                !ownerArea.Contains(owner.PointToClient(Cursor.Position)))menu.Close();};
            menu.MouseEnter+=(s,e)=>dismiss.Stop();
            menu.MouseLeave+=(s,e)=>dismiss.Start();
            owner.KeyDown+=(s,e)=>{if(e.KeyCode==Keys.Down){e.Handled=true;open();}};
            owner.Disposed+=(s,e)=>{hover.Dispose();dismiss.Dispose();menu.Dispose();};
        }
        private void BuildNavigation(MenuStrip menu)
        {
            ConfigureArrow(navBack,"\uE72B","Zurück",-1);
            ConfigureArrow(navForward,"\uE72A","Vorwärts",1);
            menu.Renderer=clientRenderer;
            // Drop-down items get the ink color because the shared renderer draws them on a dark
            // background.
            foreach(ToolStripMenuItem item in menu.Items)
                foreach(ToolStripItem child in item.DropDownItems)child.ForeColor=ink;
            ContextMenuStrip shop=new ContextMenuStrip();
            AddMenuItem(shop,"Entdecken",()=>Visit(CatalogPage));
            AddMenuItem(shop,"PelneNor",()=>Visit(ProductPage));
            // Opens the product page and scrolls the selected screenshot's thumbnail into view and
            // focus.
            AddMenuItem(shop,"Screenshots",()=>{Visit(ProductPage);viewport.ScrollControlIntoView(thumbs[selectedShot]);thumbs[selectedShot].Focus();});
            AddMenuItem(shop,"Kaufoptionen",()=>{Visit(ProductPage);viewport.ScrollControlIntoView(storeBuy);storeBuy.Focus();});
            BindHoverMenu(tabs[CatalogPage],shop);
            ContextMenuStrip games=new ContextMenuStrip();
            // Resets the installed filter and search before showing the library, and restores the
            // filter button's look by hand because its click handler is bypassed.
            AddMenuItem(games,"Alle Spiele",()=>{installedOnly=false;search.Clear();Visit(0);filterIcon.BackColor=rail;filterIcon.ForeColor=ink;filterIcon.AccessibleName="Nur installierte Spiele anzeigen";hints.SetToolTip(filterIcon,filterIcon.AccessibleName);});
            AddMenuItem(games,"Spiele suchen",()=>{Visit(0);search.Focus();});
            BindHoverMenu(tabs[0],games);
            ContextMenuStrip account=new ContextMenuStrip();
            AddMenuItem(account,"Guthaben und Keys",()=>{Visit(2);input.Focus();});
            // Opens the account page and triggers the backup button's save dialog directly.
            AddMenuItem(account,"Kontoschlüssel sichern",()=>{Visit(2);backup.PerformClick();});
            BindHoverMenu(tabs[2],account);
        }
    }
}
