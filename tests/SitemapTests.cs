/*
 * Drives the sitemap web part over HTTP against a host that is already running at Url and whose
 * files live under Site. xUnit builds a new instance for every test, so the constructor runs
 * before each one. It rewrites the content file that the SharePoint stub loads and deletes saved
 * part settings, so each test starts from the same six-web tree. Get requests a page whose query
 * picks the view, depth and options, and Personalize appends settings that the WebPartManager stub
 * loads at InitComplete. Parallel runs are off because all tests share one host and these files.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalveVo.Tests
{
    /// <summary>
    /// Requests the example's Default.aspx from the host that "./run test" starts, over content written here
    /// </summary>
    public class SitemapTests
    {
        static readonly string Url = Environment.GetEnvironmentVariable("TALVEVO_URL") ?? "http://127.0.0.1:8089";
        static readonly string Site = Environment.GetEnvironmentVariable("TALVEVO_SITE") ?? "../../../../test-site";
        static readonly string Personalization = Path.Combine(Site, "App_Data", "personalization.txt");

        /// <summary>
        /// The root has an empty name, team holds projects, which holds alpha, and blog and news
        /// are the only webs with property bags; templates 1, 9 and 39 give the webs differing
        /// defaults.
        /// </summary>
        const string Content = @"<web name='' title='Home' description='Root' template='1' logo='/logo/home.png' admin='false' id='11111111-0000-0000-0000-000000000000'>
  <web name='team' title='Team' description='Line one
line two' template='1' logo='/logo/team.png' admin='false' id='22222222-0000-0000-0000-000000000000'>
    <web name='projects' title='Projects' description='' template='1' logo='' admin='false' id='33333333-0000-0000-0000-000000000000'>
      <web name='alpha' title='Alpha' description='' template='1' logo='' admin='false' id='44444444-0000-0000-0000-000000000000' />
    </web>
  </web>
  <web name='blog' title='Blog' description='Posts' template='9' logo='/logo/blog.png' admin='false' id='55555555-0000-0000-0000-000000000000'>
    <property key='AESMIcon' value='Edit' />
    <property key='AESMIconColor' value='#123456' />
  </web>
  <web name='news' title='News' description='' template='39' logo='' admin='false' id='66666666-0000-0000-0000-000000000000'>
    <property key='AESMColor' value='#ffffcc' />
    <property key='AESMIcon' value='/img/news.png' />
  </web>
</web>";

        public SitemapTests()
        {
            // Every newline becomes &#10;, and those right after a tag are turned back, so only
            // newlines inside attribute values stay encoded. An XML parser reads a literal newline
            // in an attribute as a space, but &#10; keeps team's line break, which the pages must
            // then render as "Line one line two".
            File.WriteAllText(Path.Combine(Site, "App_Data", "content.xml"), Content.Replace("\n", "&#10;").Replace(">&#10;", ">\n"));
            File.Delete(Personalization);
        }

        /// <summary>
        /// The query is sent unescaped, so callers escape any value that holds characters such as
        /// &lt;, | or quotes.
        /// </summary>
        static string Get(string query, string page = "/Default.aspx")
        {
            using (WebClient web = new WebClient())
            {
                web.Encoding = Encoding.UTF8;
                return web.DownloadString(Url + page + "?" + query);
            }
        }

        /// <summary>
        /// Lines pile up until the next constructor deletes the file. The loader splits each line
        /// at its first '=' and the key at its last '.', so Sitemap.ShowSiteIcon=True sets
        /// ShowSiteIcon on control Sitemap to true, and a value may itself contain '='.
        /// </summary>
        static void Personalize(string property, string value)
        {
            File.AppendAllText(Personalization, "Sitemap." + property + "=" + value + "\n");
        }

        [Fact]
        public void TreeNestsSubsitesWithTemplateIconsAndExpandsLevels()
        {
            // Alpha, three levels down, is present even with levels=1, so levels only changes
            // which nodes start open: Team shows Expand at 1 and Collapse at 2, matched as the
            // page encodes it.
            string html = Get("type=Tree&levels=1");
            Assert.Contains("<span class=AESMroot>Home</span>", html);
            Assert.Contains("<span class=AETVfolder>Alpha</span>", html);
            // The three gif names are expected for the three templates used in Content.
            Assert.Contains("/_layouts/15/images/TalveVo/site.gif", html);
            Assert.Contains("/_layouts/15/images/TalveVo/siteblog.gif", html);
            Assert.Contains("/_layouts/15/images/TalveVo/sitepubli.gif", html);
            Assert.Contains("Expand &amp;amp;nbsp;&amp;lt;span class=AESMfolder>Team", html);
            Assert.Contains("Collapse &amp;amp;nbsp;&amp;lt;span class=AESMfolder>Team", Get("type=Tree&levels=2"));
        }

        [Fact]
        public void OrgchartHasARowPerSiteAndTheSecondLevelWithLevels()
        {
            // Rows are 0-based: Home 0, team 1, blog 2, news 3. With levels=1, projects becomes
            // row 2 and blog moves to row 3, which is why the same background is checked at index
            // 3. The root is keyed by its title because its name is empty.
            string html = Get("type=Orgchart&levels=0");
            Assert.Contains("google.visualization.OrgChart", html);
            Assert.Contains("[{v:'Home', f:'Home'},'', 'Root']", html);
            Assert.Contains(",[{v:'team', f:'<a href=\"" + Url + "/team\">Team</a>'},'Home', 'Line one line two']", html);
            Assert.Contains("data.setRowProperty(2, 'style', 'background:#009966');", html);
            Assert.Contains("data.setRowProperty(3, 'style', 'background:#633F87');", html);
            Assert.DoesNotContain("{v:'projects'", html);
            html = Get("type=Orgchart&levels=1");
            Assert.Contains("{v:'projects', f:'<a href=\"" + Url + "/team/projects\">Projects</a>'},'team', ''", html);
            Assert.Contains("data.setRowProperty(3, 'style', 'background:#009966');", html);
        }

        [Fact]
        public void TileColoursComeFromThePropertyBagTheOptionOrTheTemplate()
        {
            // Team and blog have no bag colour and take their template colours, while news takes
            // its AESMColor. With tilecolor=silver, team turns silver but news keeps #ffffcc, so
            // the bag beats the option and the option beats the template.
            string html = Get("type=Tiles&levels=0");
            Assert.Contains(";background:#0072C6' title='Line one line two' onClick='top.location.href=\"" + Url + "/team\"'>Team<", html);
            Assert.Contains(";background:#009966' title='Posts'", html);
            Assert.Contains(";background:#ffffcc;color:#444", html);
            html = Get("type=Tiles&levels=0&options=tilecolor=silver");
            Assert.Contains(";background:silver;color:#444' title='Line one line two'", html);
            Assert.Contains(";background:#ffffcc;color:#444", html);
        }

        [Fact]
        public void TileIconsComeFromThePropertyBagOrTheSiteLogo()
        {
            // Blog's AESMIcon is an icon name, drawn in its AESMIconColor; news's is a path, so it
            // becomes a background image.
            string html = Get("type=Tiles&levels=0&options=symbols=1");
            Assert.Contains("<i style='color:#123456;font-size:24px' class='ms-Icon ms-Icon--Edit'></i>", html);
            Assert.Contains("background-image:url(/img/news.png)", html);
            Assert.Contains("fabric.min.css\" rel=\"stylesheet\"", html);
            Assert.DoesNotContain("ms-Icon--Edit", Get("type=Tiles&levels=0&options=symbols=0"));
            // Saved as the text True, this makes the blog tile show its logo, and without
            // symbols=1 no named icon is drawn.
            Personalize("ShowSiteIcon", "True");
            html = Get("type=Tiles&levels=0");
            Assert.Contains("<br><img style='margin-top:8px;max-width:32px;max-height:32px' src=\"/logo/blog.png\">", html);
            Assert.DoesNotContain("ms-Icon--Edit", html);
        }

        [Fact]
        public void ListHasAnItemPerSubsiteWithItsDescription()
        {
            // With levels=0 only team, blog and news are listed, and news has no description, so a
            // fixed title appears. Splitting on the class gives one more piece than there are
            // matches, hence the minus one.
            string html = Get("type=List&levels=0");
            Assert.Contains("<li class=AESMlistitem style='cursor:pointer' title='Line one line two' onClick='top.location.href=\"" + Url + "/team\"'>Team</li>", html);
            Assert.Contains("title='go to site..' onClick='top.location.href=\"" + Url + "/news\"'>News</li>", html);
            Assert.Equal(3, html.Split(new[] { "class=AESMlistitem" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void SiteIsChosenByNameUrlOrAllSites()
        {
            Assert.Contains(">Projects</li>", Get("type=List&site=team"));
            Assert.Contains(">Alpha</li>", Get("type=List&levels=0&site=" + Url + "/team/projects"));
            Assert.Contains("<b>'&lt;i&gt;nowhere&lt;/i&gt;'</b> site not found!", Get("type=List&site=" + Uri.EscapeDataString("<i>nowhere</i>")));
            // The copy makes the request path /team/Default.aspx. The SPContext stub matches web
            // names along it as far as they go, which gives team, so the list starts there unless
            // allsites=1.
            Directory.CreateDirectory(Path.Combine(Site, "team"));
            File.Copy(Path.Combine(Site, "Default.aspx"), Path.Combine(Site, "team", "Default.aspx"), true);
            string html = Get("type=List&levels=0", "/team/Default.aspx");
            Assert.Contains(">Projects</li>", html);
            Assert.DoesNotContain(">Blog</li>", html);
            Assert.Contains(">Blog</li>", Get("type=List&levels=0&allsites=1", "/team/Default.aspx"));
        }

        [Fact]
        public void OptionsSetHeaderFooterClassRelativeUrlsAndCss()
        {
            // Options is one pipe-separated list escaped as a whole. A header and footer given in
            // the query come back HTML-encoded, and relativeurls=1 drops the host from links.
            string html = Get("type=List&levels=0&css=.x{}&options=" + Uri.EscapeDataString("header=<h2>Sites</h2>|footer=<b>Bye</b>|wpclass=mine|relativeurls=1"));
            Assert.Contains("<div id=\"Sitemap\" class=\"mine\">", html);
            Assert.Contains("&lt;h2&gt;Sites&lt;/h2&gt;<li", html);
            Assert.Contains("<div style='clear:both'>&lt;b&gt;Bye&lt;/b&gt;</div>", html);
            Assert.Contains("onClick='top.location.href=\"/team\"'", html);
            Assert.Contains("<style>.x{}</style>", Get("type=Tree&css=.x{}"));
            Assert.DoesNotContain("</style><b>", Get("type=Tree&css=" + Uri.EscapeDataString("</style><b>x</b>")));
            Assert.DoesNotContain("x' onclick='y", Get("type=Tiles&levels=0&css=" + Uri.EscapeDataString("x' onclick='y")));
            // Because the loader splits at the first '=', the whole option list survives. Once
            // saved, the header renders as markup, and blog's bag icon colour #123456 beats
            // iconcolor=red.
            Personalize("Options", "header=<h2>Sites</h2>|tilestyle=border:1px|iconcolor=red|symbols=1");
            html = Get("type=Tiles&levels=0");
            Assert.Contains("<h2>Sites</h2>", html);
            Assert.Contains("cursor:pointer;;border:1px;background:#0072C6", html);
            Assert.Contains("<i style='color:#123456", html);
        }

        [Fact]
        public void FirstViewStartsTheTrialAndSavesTheInstallDate()
        {
            // With no InstallDate saved, the first view starts the trial, and the WebPart stub
            // writes today's date to the file at once.
            string html = Get("type=List&ControlMode=Edit");
            Assert.Contains("30 day Evaluation period: 30 days left", html);
            Assert.DoesNotContain("Evaluation Version", html);
            Assert.Contains("Sitemap.InstallDate=" + DateTime.Now.ToString("MM/dd/yyyy"), File.ReadAllText(Personalization));
        }

        [Fact]
        public void TrialExpiresAfterThirtyDays()
        {
            // The date is forty days back in the sortable format, and the saved date must not be
            // replaced by today's.
            Personalize("InstallDate", DateTime.Now.AddDays(-40).ToString("s"));
            string html = Get("type=List");
            Assert.Contains("30 day Evaluation period has expired!<div style='clear:both'><b><a href='http://www.vendor.example/apps/page.asp?Q=5783'><font color=#cc0000>Evaluation Version</font>", html);
            Assert.DoesNotContain("InstallDate=" + DateTime.Now.ToString("MM/dd/yyyy"), File.ReadAllText(Personalization));
        }

        [Fact]
        public void InvalidKeysShowTheEvaluationBanner()
        {
            // A full-shaped key that fails and a truncated key give different messages. The file
            // is cleared in between so the second request loads only the short key.
            Personalize("LicenseKey", "AETV-2-100-200-300-400");
            Assert.Contains("Invalid License Key<div style='clear:both'><b><a", Get("type=List"));
            File.Delete(Personalization);
            Personalize("LicenseKey", "AETV-2-x");
            Assert.Contains("License Key Error<div style='clear:both'><b><a", Get("type=List"));
        }

        [Fact]
        public void EditModeShowsTheEditorPart()
        {
            string html = Get("type=List&ControlMode=Edit");
            Assert.Contains("<div id=\"Sitemap_editorPart\">", html);
            Assert.Contains("Version 1.0.18", html);
            Assert.DoesNotContain("Sitemap_editorPart", Get("type=List"));
        }

        [Fact]
        public void TraceListsDiagnosticsAndDisabledRendersNothing()
        {
            // SP Version=16 comes from the SPFarm stub and SiteAdmin=False from the root's admin
            // attribute. Either disabling parameter, or the saved title, suppresses the list.
            Assert.Contains("<li><b>CreateChildControls</b><li>SP Version=16", Get("type=List&aetrace=99"));
            Assert.Contains("<li>PageEditMode=False<br>SiteAdmin=False", Get("type=List&options=trace=1"));
            Assert.DoesNotContain("SP Version", Get("type=List"));
            Assert.DoesNotContain("AESMlistitem", Get("type=List&AEdisabled=1"));
            Assert.DoesNotContain("AESMlistitem", Get("type=List&AELBdisabled=1"));
            Personalize("Title", "Sitemap/disabled");
            Assert.DoesNotContain("AESMlistitem", Get("type=List"));
        }

        [Fact]
        public void TilePageModeSetsNoInstallDateAndShowsTheEvaluationFooter()
        {
            // With wp=1 nothing is personalized, so the file the constructor deleted stays absent.
            string html = Get("type=List&wp=1&lk=AETV-2-1-2-3-4");
            Assert.Contains("Q=5843' target=_blank><font color=#c00>Evaluation Version</font>", html);
            Assert.DoesNotContain("Invalid License Key", html);
            Assert.False(File.Exists(Personalization));
        }

        [Fact]
        public void FrameModeHasNoEditButtonsAndSizesTheParentFrame()
        {
            Assert.Contains("class=AESMeditbutton", Get("type=Tiles&ControlMode=Edit"));
            // ifr names the parent's frame AEIF_3. In edit mode it drops the edit buttons and
            // sizes that frame, and a value holding script text never reaches the script.
            string html = Get("type=Tiles&ControlMode=Edit&ifr=3");
            Assert.DoesNotContain("class=AESMeditbutton", html);
            Assert.Contains("window.parent.document.getElementById('AEIF_3').height=document.getElementById('Sitemap').scrollHeight", html);
            Assert.DoesNotContain("AEIF_3", Get("type=Tiles&ifr=3&ih=200"));
            Assert.DoesNotContain("AEIF_3')", Get("type=Tiles&ifr=" + Uri.EscapeDataString("3');alert(1);//")));
        }

        [Fact]
        public void TileSettingsDialogSavesTheColourIntoThePropertyBag()
        {
            // webid is team's ID; in edit mode team's tile links here with its empty colour and
            // icon and with iconcolor white.
            string dialog = Url + "/_layouts/15/TalveVo/AEColor.aspx?webid=22222222-0000-0000-0000-000000000000";
            Assert.Contains("AEColor.aspx?color=&webid=22222222-0000-0000-0000-000000000000&icon=&iconcolor=white", Get("type=Tiles&ControlMode=Edit"));
            Assert.Contains("value=\"#ffffcc\"", Get("color=%23ffffcc", "/_layouts/15/TalveVo/AEColor.aspx"));
            using (WebClient web = new WebClient())
            {
                NameValueCollection form = new NameValueCollection { { "color", "#ffffcc" }, { "icon", "Home" }, { "iconcolor", "black" } };
                // After the post, team's tile shows #ffffcc and the black Home icon, and posting
                // an empty colour brings back #0072C6. The constructor's rewrite of content.xml
                // clears these values before the next test.
                Assert.Contains("commonModalDialogClose(SP.UI.DialogResult.OK", Encoding.UTF8.GetString(web.UploadValues(dialog, form)));
                string html = Get("type=Tiles&levels=0&options=symbols=1");
                Assert.Contains(";background:#ffffcc;color:#444' title='Line one line two'", html);
                Assert.Contains("<i style='color:black;font-size:24px' class='ms-Icon ms-Icon--Home'></i>", html);
                form["color"] = "";
                web.UploadValues(dialog, form);
                Assert.Contains(";background:#0072C6' title='Line one line two'", Get("type=Tiles&levels=0"));
            }
        }
    }
}
