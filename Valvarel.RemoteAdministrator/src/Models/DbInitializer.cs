/*
 * Seeds the application database at startup and keeps a few default records current on later
 * starts. Initialize is the single entry point. It first ensures the server entries and built-in
 * dynamic groups, then either repairs an already-seeded database (system MIME types, built-in
 * media types, missing policy versions) or runs first-time seeding of grouping attributes, MIME
 * and media types, three policies and login settings. When the demo flag is on, it goes on to
 * build demo groups, random Windows devices with agents and dated scan detections, scheduled and
 * server tasks, and reports for the first administrator. The helpers share one static Random, a
 * fixed start time that anchors detection dates, and a static path list that InitLocationArray
 * must fill before AddDevice reads it through AddAgent.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Common.Security;
using Valvarel.RemoteAdministrator.Configuration;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Diagnostics;
using Valvarel.RemoteAdministrator.Extensions;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Models
{
    /// <summary>
    /// All members are static and share state for the life of the process. The generated demo data
    /// differs on every run, because _rng is created without a seed and nothing here resets it.
    /// </summary>
    internal static class DbInitializer
    {
        /// <summary>
        /// Drives every random helper except IsThreatFile, which creates its own instance. Every
        /// use shown runs on the calling thread; the Task.Run block in Initialize only adds
        /// grouping attributes and does not touch it.
        /// </summary>
        private static readonly Random _rng = new Random();
        /// <summary>
        /// Serves as the anchor for generated detection times. AddAgent counts whole and partial
        /// days from here to now and stamps day i's detections at this instant plus i days, so a
        /// later seeding produces a longer history than an earlier one.
        /// </summary>
        private static readonly DateTime _startTime = new DateTime(2021, 9, 1, 0, 0, 0, DateTimeKind.Utc);
        private const int ThreatsPerDay = 3;

        /// <summary>
        /// Percentage of devices with threats detected between 0 (= 0%) and 100 (= 100%)
        /// </summary>
        private const double InfectionPercentage = 100.0;

        /// <summary>
        /// Filled by InitLocationArray and read only by AddAgent, which takes the file location for
        /// each file detection from here. Being static, the list outlives a single Initialize call,
        /// and nothing in this class clears it.
        /// </summary>
        private static readonly List<String> _locationList = new List<string>();
        /// <summary>
        /// Sets how many paths InitLocationArray generates. The paths are drawn independently, so
        /// the same directory and file name pair can appear more than once among the 10,000
        /// entries.
        /// </summary>
        private const int MaxLocation = 10_000;

        /// <summary>
        /// Holds 62 characters: ten digits, then the uppercase and lowercase Latin letters.
        /// RandomString picks each character from this string with equal chance.
        /// </summary>
        private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

        /// <summary>
        /// Builds a string of random length and content for file-name stems. If maxLength is below
        /// minLength by two or more, Next receives a negative bound and throws
        /// ArgumentOutOfRangeException; equal bounds always give exactly minLength characters.
        /// </summary>
        private static string RandomString(int minLength, int maxLength)
        {
            var sb = new StringBuilder();
            // Length is uniform over minLength..maxLength inclusive. Example: (5, 30) gives 5 to
            // 30 characters.
            var length = minLength + (_rng.Next(maxLength - minLength + 1));
            // Each character goes through GetRandomItem. A string is not an IList<char>, so Count
            // and ElementAt walk the 62 characters on every pick.
            for (int i = 0; i < length; i++)
            {
                var c = GetRandomItem(Alphabet);
                sb.Append(c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Five of the six outcomes draw a fresh 5 to 30 character stem and append an
        /// executable-style extension. The remaining outcome returns one fixed name, so that name
        /// repeats often across the generated paths.
        /// </summary>
        private static string RandomFileName()
        {
            // Next(6) returns 0..5. Case 0 falls to the default, so about one name in six is
            // autorun.inf.
            switch (_rng.Next(6))
            {
                case 1: return RandomString(5, 30) + ".exe";
                case 2: return RandomString(5, 30) + ".dll";
                case 3: return RandomString(5, 30) + ".pif";
                case 4: return RandomString(5, 30) + ".scr";
                case 5: return RandomString(5, 30) + ".lnk";
                default: return "autorun.inf";
            }
        }

        /// <summary>
        /// Path.Combine uses the separator of the platform the seeder runs on. On Windows, a
        /// directory that already ends in a backslash, such as a drive root, gets no extra
        /// separator before the file name.
        /// </summary>
        private static void InitLocationArray()
        {
            // Holds 14 directories. GetRandomItem gives each the same chance, so a drive root is
            // picked as often as a deep system folder.
            var predefinedDirs = new[]
            {
                @"C:\",
                @"C:\Windows",
                @"C:\Windows\System",
                @"C:\Windows\System32",
                @"C:\Windows\System32\drivers",
                @"D:\",
                @"D:\Yedek",
                @"D:\Programlar",
                @"C:\Downloads",
                @"E:\",
                @"F:\",
                @"C:\Users\Default\Downloads",
                @"C:\Users\Default\Documents",
                @"C:\Users\Default\Desktop",
            };

            // Builds MaxLocation random paths that AddAgent picks from. It must run before any
            // device is added.
            for (int i = 0; i < MaxLocation; i++)
            {
                var dir = GetRandomItem(predefinedDirs);
                // Each entry pairs a random directory with its own call to RandomFileName. The
                // directory and the file name are drawn independently of each other.
                _locationList.Add(Path.Combine(dir, RandomFileName()));
            }
        }

        /// <summary>
        /// Holds names only. InitThreats turns each into a Threat row with a randomly chosen type.
        /// Initialize later reads the rows back without ordering, so its indices into threatList
        /// need not match positions in this array.
        /// </summary>
        private static readonly string[] PredefinedThreats =
        {
            "Trojan.Win32.Explosive.ae",
            "Trojan.Win32.Cosmu.cpjx",
            "Worm.Win32.Flame.a",
            "Trojan.Win32.Explosive.n",
            "Trojan.Win32.DLLhijack.ei",
            "Trojan.Win32.Generic",
            "Trojan.Win32.Explosive.e",
            "TrojanSpy.Win32.Thetatic.A",
            "TrojanSpy.Win32.Rombertik.a",
            "Trojan.Win32.Cosmu.ctof",
            "TrojanRansom.Win32.Blocker.dmbt",
            "TrojanRansom.Win32.Blocker.dmcu",
            "Adware.NSIS.AdLoad.i",
            "Win.Trojan.Kuluoz-193",
            "Trojan.Win32.Explosive.k",
            "Trojan.Win32.Careto.A",
            "Trojan.Win32.Explosive.p",
            "TrojanDownloader.Win32.Upatre.vjq",
            "Trojan.Win32.Agentb.apcx",
            "TrojanDropper.Win32.Injector.ivlk",
            "TrojanDropper.Win32.Agent.hhwa",
            "TrojanDownloader.Win32.Upatre.vxk",
            "Win.Trojan.Agent-1280578",
            "Trojan.Win32.Explosive.w",
            "Trojan.Win32.Jorik.Vobfus",
            "TrojanRansom.Win32.Bitman.d",
            "Backdoor.Win32.MiniDuke.x",
            "Trojan.Win32.Explosive.j",
            "Trojan.Win32.Explosive.h",
            "Trojan.Win32.Explosive.x",
            "Win.Trojan.POSCardStealer-6",
            "TrojanDownloader.Win32.Injector",
            "Trojan.Win32.Regin.gen",
            "Trojan.Win32.Explosive.aa",
            "Trojan.Win32.Explosive.q",
            "TrojanRansom.Win32.Bitman.acta",
            "Trojan.Win32.Explosive.v",
            "Trojan.Win32.Explosive.g",
            "Trojan.Win32.Explosive.b",
            "Trojan.Win32.Explosive.s",
            "Trojan.Win32.Dexter",
            "TrojanPsw.Win32.Fareit",
            "Trojan.Win32.Agent.adsct",
            "TrojanPsw.Win32.Fareit.gn",
            "Win.Trojan.Graftor-3118",
            "TrojanDownloader.Win32.Generic",
            "Trojan.Win32.Explosive.ah",
            "TrojanClicker.NSIS.Agent.a",
            "Trojan.Java.Adwind",
            "PUP.Win32.Somato.az",
            "Backdoor.Win32.Agent.dbzh",
            "Trojan.Win32.Zbot",
            "Trojan.Multi.Caphaw",
            "Backdoor.Win32.Gulpix.lh",
            "Trojan.Win32.Explosive.z",
            "Backdoor.Win32.Gulpix.ch",
            "Trojan.Multi.Generic",
            "Trojan.Win32.Regin.b",
            "Win.Trojan.Regin-2",
            "TrojanDownloader.JS.Agent.hih",
            "Trojan.Win32.Agentb.bevf",
            "TrojanDropper.Win32.Dycler.vhp",
            "Win.Trojan.Carberp-283",
            "PUP.Win32.LoadMoney",
            "Win.Trojan.Agent-883585",
            "TrojanSpy.Win32.Ardamax.cko",
            "Trojan.Win32.Avatar.h",
            "Trojan.Win32.DistTrack.a",
            "Trojan.Win32.Explosive.ac",
            "Trojan.Java.Generic",
            "Trojan.Win32.Explosive.o",
            "Trojan.Win32.Explosive.u",
            "Trojan.Win32.Explosive.y",
            "Trojan.Win32.Explosive.f",
            "Trojan.Win32.Inject.gljj",
            "Trojan.Win32.Explosive.ab",
            "Trojan.Win32.Explosive.a",
            "Trojan.Android.Binka.A",
            "TrojanDownloader.Win32.Injecter.hqd",
            "Trojan.Win32.Agent.ieva",
            "Trojan.Win32.Explosive.i",
            "Trojan.Win32.Explosive.c",
            "Win.Trojan.Agent-1073936",
            "Trojan.Win32.Explosive.r",
            "Win.Trojan.Agent-707112",
            "Trojan.Win32.Explosive.l",
            "Win.Trojan.Agent-1810294",
            "Win.Trojan.Agent-1811440",
            "Trojan.Win32.Agent.icji",
            "Trojan.Win64.Agent.ex",
            "Backdoor.Win32.Turla.bp",
            "Backdoor.Win64.Generic",
            "Win.Trojan.Generickd-2243",
            "Trojan.Win32.Powerliks.a",
            "Trojan.Win32.Sirefef.alej",
            "Trojan.Win32.Explosive.d",
            "Trojan.Win32.Explosive.af",
            "TrojanRansom.Win32.Bitman.gb",
            "Trojan.Win32.Explosive.ad",
            "Trojan.Win32.Explosive.m",
            "Trojan.Win32.Zbot.dyij",
            "Trojan.Win32.EquationDrug.gen",
            "Win.Trojan.Laserv-1",
            "UnclassifiedMalware",
            "Trojan.Win32.Caphaw",
            "Win.Downloader.71741-1",
            "Trojan.Win32.Explosive.t",
            "Win.Trojan.Agent-1257137",
            "Backdoor.Win32.Hupigon.axbr",
            "Backdoor.Win32.ZAccess.evyo",
            "Trojan.Win32.Ixeshe.g",
            "Trojan.Win32.SGH.ai",
            "Trojan.Win32.Foreign.cvjo",
            "Trojan.Win32.Reveton.YZ",
            "TrojanSpy.Win32.Zbot.qyhq",
            "TrojanSpy.Win32.Zbot.dmgf",
            "Exploit.Win32.Powessere.A",
            "Trojan.Sf.Crypt.FD",
            "Backdoor.Win32.PlugX.lh",
            "Win.Trojan.Startpage-6485",
            "Virus.Win32.Sality.q",
            "Trojan.JS.Injector.I",
            "Trojan.Win64.Careto.d",
            "Trojan.Win32.Shylock.hxk",
            "Trojan.Win32.Destover.d",
            "Win.Trojan.Agent-1263078",
            "Trojan.Win32.Kovter.fpi",
            "Win.Trojan.Duqu-7",
            "Win.Trojan.Morstar-18",
            "Win.Trojan.Vobfus-5530",
            "Win.Trojan.Vobfus-5531",
            "Win.Trojan.Agent-515320",
            "Win.Trojan.Heur2-286",
            "Backdoor.Win32.ZAccess.aqep",
            "TrojanRansom.MSIL.Agent.uh",
            "Trojan.Win32.Careto.as",
            "TrojanRansom.Win32.Blocker.cfwh",
            "Win.Trojan.Agent-699597",
            "Win.Spyware.71264-2",
            "Win.Trojan.Agent-248217",
            "Virus.Win32.Generic",
            "Backdoor.Win32.Pushdo.pvb",
            "TrojanRansom.Win32.Blocker.fgpq",
            "Win.Trojan.Agent-1263077",
            "Trojan.Win32.EquationDrug.c",
            "Trojan.Win32.TripleFantasy.gen",
            "Backdoor.Win32.SdBot.asy",
            "Win.Trojan.IRCBot-3012",
            "Backdoor.Linux.Apmod.gen",
            "Exploit.Java.CVE-2012-1723.gen",
            "Backdoor.Linux.Wirenet.a",
            "Trojan.MSIL.Agent",
            "Backdoor.Win32.Dyreza.cu",
            "Backdoor.Win32.Dyreza.dj",
            "Backdoor.Win32.Androm.cwv",
            "Backdoor.Win32.Dyreza.dg",
            "Backdoor.Win32.Androm.emby",
            "Hoax.Win32.ArchSMS.cnnci",
            "Trojan.Win32.Staser.biul",
            "TrojanDropper.Win32.Injector.nmpb",
            "Exploit.Win32.Agent.gi",
            "Exploit.Win32.CVE-2012-0158.ay",
            "Trojan.OSX.Wirenet.B",
            "Backdoor.Win32.Rustock.bc",
            "Win.Trojan.Clicker-1225",
            "Win.Trojan.Rustock-43",
            "Trojan.Win32.Rustock",
            "Trojan.Win32.DNSChanger.xor",
            "Win.Trojan.Rustock-41",
            "Win.Trojan.Stuxnet-29",
            "Win.Trojan.Stuxnet-24",
            "Win.Trojan.Stuxnet-17",
            "Worm.Win32.Stuxnet.b",
            "Backdoor.Win32.Sinowal.ujw",
            "Win.Trojan.Sinowal-23531",
            "Backdoor.Win32.Sinowal.ujt",
            "Backdoor.Win32.Sinowal.ujo",
            "Backdoor.Win32.Sinowal.ujz",
            "Trojan.Win32.Sinowal",
            "Trojan.Win32.Blocker.fgpq",
            "TrojanRansom.Win32.Swed.a",
            "TrojanRansom.Win32.Dircrypt",
            "TrojanRansom.Win32.Blocker.bqlz",
            "Trojan.Win32.Neurevt.anc",
            "Backdoor.Win32.IRCBot.xf",
            "TrojanDownloader.MSIL.AVDF",
            "HackTool.MSIL.Agent.fa",
            "Trojan.Win32.Dynamer!ac",
            "Backdoor.MSIL.Bladabindi!rfn",
            "Trojan.DOS.Agent.36679",
            "Trojan.Win32.BDVZ",
            "Trojan.Win32.EquationDrug.m",
            "Win.Worm.Autorun-6631",
            "Win.Worm.Autorun-4945",
            "Worm.Win32.EquationDrug.m",
            "Win.Worm.Autorun-5183",
            "Win.Trojan.Agent-755195",
            "Trojan.Win32.EquationDrug.A",
            "Win.Trojan.Agent-1109041",
            "TrojanDownloader.Win32.Agent.bjqt",
            "Worm.Win32.AutoRun.wzs",
            "Win.Trojan.Agent-1101245",
            "TrojanDownloader.Win32.Agent.aaajj",
            "Worm.Win32.AutoRun.guwo",
            "Trojan.Java.Malware.gen",
            "Trojan.Android.Androrat.I",
        };

        /// <summary>
        /// Holds 36 entries, used by both InitializeMimeTypes and UpdateMimeTypes. Adding or
        /// removing entries here changes what a reseed writes, but not the fixed count that
        /// UpdateMimeTypes compares against.
        /// </summary>
        private static readonly List<string> _defaultMimeTypes = new List<string> {
            "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            "application/msword",
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            "application/vnd.ms-excel",
            "application/vnd.openxmlformats-officedocument.presentationml.presentation",
            "application/vnd.ms-powerpoint",
            "application/vnd.openxmlformats-officedocument.presentationml.slideshow",
            "application/x-msdownload",
            "text/plain",
            "application/pdf",
            "application/x-zip-compressed",
            "image/jpeg",
            "text/html",
            "text/xml",
            "image/gif",
            "image/png",
            "image/tiff",
            "image/bmp",
            "image/x-emf",
            "image/x-wmf",
            "application/postscript",
            "application/x-gzip",
            "application/x-compressed",
            "application/java-archive",
            "application/vnd.debian.binary-package",
            "application/x-java-archive",
            "application/x-7z-compressed",
            "application/x-rar",
            "application/vnd.rar",
            "image/x-eps",
            "image/wmf",
            "image/emf",
            "application/xml",
            "application/zip",
            "application/x-ms-dos-executable",
            "application/rtf"
        };

        /// <summary>
        /// Queues one Threat per predefined name without saving and without checking for existing
        /// rows, so every call adds a full new set. CreationTime and ModificationTime each read the
        /// clock separately and can differ by a few ticks.
        /// </summary>
        private static void InitThreats(ValvarelDbContext context)
        {
            foreach (var threat in PredefinedThreats)
            {
                context.Threats.Add(new Threat
                {
                    Id = Guid.NewGuid(),
                    Name = threat,
                    ThreatType = IsThreatFile() ? ThreatType.File : ThreatType.Url,
                    CreationTime = DateTime.UtcNow,
                    ModificationTime = DateTime.UtcNow,
                });
            }
        }

        private static bool IsThreatFile()
        {
            // A new Random is created on every call. Only values 0 to 20 of the 0..99 range count
            // as a file threat, so about 21% are file threats and the rest are URL threats.
            var rnd = new Random();
            var flag = rnd.Next(100);
            if (flag <= 20)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// For lists and arrays, Count and ElementAt take the IList&lt;T&gt; fast path. Other
        /// sequences, strings included, are enumerated once to count and again up to the chosen
        /// index.
        /// </summary>
        private static T GetRandomItem<T>(IEnumerable<T> list)
        {
            // Enumerates the sequence twice. An empty sequence makes Next(0) return 0, and
            // ElementAt then throws.
            var index = _rng.Next(list.Count());
            return list.ElementAt(index);
        }

        /// <summary>
        /// The caller awaits the returned task while the context is still alive. The default
        /// servers and dynamic groups are checked on every run; on a database already seeded (the
        /// TestDataCreated marker or any device exists) the MIME types, media types and policy
        /// versions are repaired and the rest is skipped, so running it again adds nothing more.
        /// The demo groups, devices, agents, threats, tasks and reports are added only when
        /// Valvarel:SeedDemoData is on.
        /// </summary>
        public static async Task Initialize(ValvarelDbContext context, string connectionString, IMapper mapper)
        {
            DbInitializer.CreateDefaultValvarelServers(context, connectionString);
            DbInitializer.CreateDefaultDynamicGroups(context);
            // Persists the dynamic groups queued just above before the seeded check. They
            // therefore exist even when the method returns early for an already-seeded database.
            context.SaveChanges();

            // Both conditions run as database queries. The dynamic groups saved just before do not
            // count toward either; only a stored device or the marker setting takes the repair
            // path.
            if (context.Devices.Any() || context.Settings.Any(x => x.Key == "TestDataCreated"))
            {
                // Each repair step saves its own changes, in this order. UpdatePolicies only
                // touches policies whose Version is still null, so policies that already have a
                // version keep it.
                DbInitializer.UpdateMimeTypes(context);
                DbInitializer.UpdateMediaTypes(context);
                DbInitializer.UpdatePolicies(context);
                return;
            }

            // The TestDataCreated marker is written before any seeding; its value says whether the
            // demo data is added. A run that fails part way still leaves the marker in place.
            var txt = context.Settings.FirstOrDefault(x => x.Key.Equals("TestDataCreated"));
            if (txt == null)
            {
                // The value is bool.ToString of the demo flag, so it is stored as the text True or
                // False, not as a boolean column.
                var setting = new Setting { Key = "TestDataCreated", Value = ValvarelWebHost.SeedDemoData().ToString() };
                context.Add(setting);
                context.SaveChanges();
            }

            // Runs on a thread pool thread using the same context. The await keeps later context
            // use from overlapping with it.
            await Task.Run(() =>
            {
                var attrs = new List<GroupingAttribute>
                {
                    new GroupingAttribute
                    {
                        // The Ordinal values are 0, 2 and 3; no seeded attribute takes 1. Status
                        // is left at its default here and is switched on further down, after these
                        // rows are saved and read back.
                        Name = @"DeviceName",
                        DisplayType = "Device_Name",
                        Ordinal = 0
                    },
                    new GroupingAttribute
                    {
                        Name = @"DevicePlatformProductType",
                        DisplayType = "Platform",
                        Ordinal = 2
                    },
                    new GroupingAttribute
                    {
                        Name = @"NetworkAdapter.IPv4Address",
                        DisplayType = "IPv4",
                        Ordinal = 3
                    }
                };

                // The attributes are tracked and then saved by the SaveChanges that follows inside
                // the same lambda. The await in the enclosing method waits for that save before
                // the next step runs.
                attrs.ForEach(attr => context.GroupingAttributes.Add(attr));
               context.SaveChanges();
            });

            // Order matters here. InitThreats must run before threatList is read at 446.
            // InitLocationArray must fill _locationList before the first AddDevice, or
            // GetRandomItem is called on an empty list and throws.
            DbInitializer.InitializeMimeTypes(context);
            // The threats queued here are not saved by InitThreats. They stay pending in the
            // context until a later SaveChanges, and the next one comes from InitializeMimeTypes.
            if (ValvarelWebHost.SeedDemoData())
                DbInitializer.InitThreats(context);
            // InitializeMimeTypes and InitializeMediaTypes both run before InitializePolicies. On
            // this path their policy loops therefore only find EnableDeviceControl properties in
            // policies that were already stored.
            DbInitializer.InitializeMediaTypes(context);
            // Appends to a static list. A second call in the same process doubles it to 20,000
            // entries.
            DbInitializer.InitLocationArray();


            // Reads the grouping attributes already saved by the Task.Run block above. The status
            // change is only persisted by a later SaveChanges.
            var groupingAttributes = context.GroupingAttributes.ToList();
            // These entities are tracked because they were just loaded. UpdateRange marks each one
            // as Modified, so the next SaveChanges writes every column of every row, not only
            // Status.
            groupingAttributes.ForEach(x => x.Status = true);
            context.GroupingAttributes.UpdateRange(groupingAttributes);


            // When no user named admin exists, nothing changes here. In that case the grouping
            // attribute status is saved later by InitializePolicies instead of by the SaveChanges
            // below.
            var admin = context.Users.FirstOrDefault(x => x.Name == "admin");
            if (admin != null)
            {
                admin.Culture = "en-US";
                // Sets a fixed culture and the application's default time zone on the admin user,
                // replacing any values the row had.
                admin.TimezoneOffset = TimeZones.ApplicationDefaultTimeZone;

                context.Users.Update(admin);
                // Saves the admin changes together with the grouping attribute Status updates that
                // are still pending in the context.
                context.SaveChanges();
            }


            // Runs whether or not demo data is on. Its closing SaveChanges also writes anything
            // still pending in the context, such as the grouping attribute status when no admin
            // user was found.
            DbInitializer.InitializePolicies(context);
            // The defaults end here; what follows is demo data.
            if (!ValvarelWebHost.SeedDemoData())
                return;

            // InitThreats only adds to the context without saving; the SaveChanges at the end of
            // InitializePolicies persists them. Reading threatList after that call is what makes
            // it non-empty.
            var threatList = context.Threats.ToList();
            {
                // The Id is assigned up front, so the ScheduledGroup entries below can point at
                // this group before anything is saved. The group and both tasks are added and
                // saved together.
                var groupSupportUser = new Group()
                {
                    Id = Guid.NewGuid(),
                    Name = "Support Test",
                    ParentId = null,
                    Ordinal = 0,
                };

                // A scheduled task reaches its groups through ScheduledGroups; what it runs and
                // when is on its property (TaskType, StartDate, Arguments).
                var supportUserTasks = new List<ScheduledTask>
                    {
                        new ScheduledTask()
                        {
                            Name = "Policy",
                            IsActive = true,
                            ScheduledGroups = { new ScheduledGroup { GroupId = groupSupportUser.Id } },
                            ScheduledTaskProperties = new List<ScheduledTaskProperty>
                            {
                                new ScheduledTaskProperty
                                {
                                    // The Arguments query runs while this initializer is
                                    // evaluated. It joins every stored policy Id with commas, so
                                    // it covers the three policies from InitializePolicies plus
                                    // any that existed before.
                                    Id = Guid.NewGuid(),
                                    Name = "SelectedPolicyIds",
                                    TaskType = AgentTaskType.Policies,
                                    StartDate = DateTime.UtcNow.AddMinutes(5),
                                    Arguments = string.Join(",",context.Policies.Select(i => i.Id ).ToList()),
                                },
                            }
                        },
                        new ScheduledTask()
                        {
                            Name = "RestartSupportUser",
                            IsActive = true,
                            ScheduledGroups = { new ScheduledGroup { GroupId = groupSupportUser.Id } },
                            ScheduledTaskProperties = new List<ScheduledTaskProperty>()
                            {
                                new ScheduledTaskProperty
                                {
                                    // Sets no Arguments. Both tasks get a StartDate five minutes
                                    // after seeding, each computed from its own read of the clock.
                                    Id = Guid.NewGuid(),
                                    Name = "Command",
                                    TaskType = AgentTaskType.RestartSupportUser,
                                    StartDate = DateTime.UtcNow.AddMinutes(5),
                                },
                            }
                        }
                    };

                context.Groups.Add(groupSupportUser);
                context.ScheduledTasks.AddRange(supportUserTasks);
                // Saves the group, both scheduled tasks and their scheduled groups and properties
                // in one call.
                context.SaveChanges();
            }

            {
                // Shared by the four blocks below, so successive picks move through threatList
                // instead of reusing the same index each time.
                int threatCount = 0;
                var groupInfected1 = new Group()
                {
                    Id = Guid.NewGuid(),
                    Name = "Enfected Devices With Path",
                    ParentId = null,
                    Ordinal = 0,
                };

                // Only tracked here. The first SaveChanges below stores this group together with
                // the first block's threat link and device.
                context.Groups.Add(groupInfected1);

                // Add Devices for Infected Device Group
                {
                    var subnet = "10.3.0.0";
                    // This is a prefix length, not a dotted mask. AddDevice keeps this many
                    // leading bits from subnet and takes the remaining bits from ip.
                    var subnetMask = 16;
                    // The address is converted to an int and swapped to network order here.
                    // AddDevice swaps it back before merging it with the subnet, so both swaps
                    // must stay paired.
                    var ip = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(IPAddress.Parse("203.0.113.0").GetAddressBytes(), 0));
                    // Picks one threat for the group per block, indexing round robin. The first
                    // pick is index 1, because ++threatCount runs before the lookup. threatCount
                    // resets to 0 only once it already equals Count, so an index equal to Count
                    // can be reached and throw. An empty threat list throws on the first pick.
                    context.GroupToThreats.Add(new GroupToThreat { GroupId = groupInfected1.Id, ThreatId = threatList[threatCount >= threatList.Count ? threatCount = 0 : ++threatCount ].Id });
                    // The device's detections draw from the whole threatList, not only from the
                    // threat just linked to the group.
                    DbInitializer.AddDevice(context, groupInfected1.Id, subnet, subnetMask, ip, threatList);
                }
                // Each block is committed on its own, so an exception in a later block leaves the
                // devices of earlier blocks stored.
                context.SaveChanges();

                {
                    // This block uses a different subnet and ip pair. AddDevice combines them the
                    // same way, taking the leading 16 bits from this subnet.
                    var subnet = "203.0.113.0";
                    var subnetMask = 16;
                    var ip = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(IPAddress.Parse("203.0.113.8").GetAddressBytes(), 0));
                    context.GroupToThreats.Add(new GroupToThreat { GroupId = groupInfected1.Id, ThreatId = threatList[threatCount >= threatList.Count ? threatCount = 0 : ++threatCount].Id });
                    // Adds a second device to the same group. It gets a new random name, MAC and
                    // detection history.
                    DbInitializer.AddDevice(context, groupInfected1.Id, subnet, subnetMask, ip, threatList);
                }
                context.SaveChanges();

                {
                    var subnet = "10.3.0.0";
                    var subnetMask = 16;
                    var ip = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(IPAddress.Parse("203.0.113.0").GetAddressBytes(), 0));
                    // The third and fourth blocks repeat the first block's subnet and ip, so all
                    // three devices get the same IPv4 address and differ only in their random
                    // fields.
                    context.GroupToThreats.Add(new GroupToThreat { GroupId = groupInfected1.Id, ThreatId = threatList[threatCount >= threatList.Count ? threatCount = 0 : ++threatCount].Id});
                    DbInitializer.AddDevice(context, groupInfected1.Id, subnet, subnetMask, ip, threatList);
                }
                context.SaveChanges();

                {
                    var subnet = "10.3.0.0";
                    var subnetMask = 16;
                    var ip = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(IPAddress.Parse("203.0.113.0").GetAddressBytes(), 0));
                    context.GroupToThreats.Add(new GroupToThreat { GroupId = groupInfected1.Id, ThreatId = threatList[threatCount >= threatList.Count ? threatCount = 0 : ++threatCount].Id });
                    DbInitializer.AddDevice(context, groupInfected1.Id, subnet, subnetMask, ip, threatList);

                }
                // Closes the infected group. By now four threat links and four devices have been
                // saved under it.
                context.SaveChanges();
            }

            {
                // Added with the same four address pairs as the infected group, but without threat
                // links. The empty threat sequence also gives its devices no detections.
                var groupInfected2 = new Group()
                {
                    Id = Guid.NewGuid(),
                    Name = "Not Enfected Virus Definition Up To Date Devices",
                    ParentId = null,
                    Ordinal = 0,
                };


                context.Groups.Add(groupInfected2);

                {
                    var subnet = "10.3.0.0";
                    var subnetMask = 16;
                    var ip = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(IPAddress.Parse("203.0.113.0").GetAddressBytes(), 0));
                    // An empty threat sequence makes AddAgent skip detections, so these devices
                    // have no scan log entries.
                    DbInitializer.AddDevice(context, groupInfected2.Id, subnet, subnetMask, ip, Array.Empty<Threat>());
                }
                // As in the infected group, each device is saved on its own before the next one is
                // built.
                context.SaveChanges();

                {
                    var subnet = "203.0.113.0";
                    var subnetMask = 16;
                    var ip = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(IPAddress.Parse("203.0.113.8").GetAddressBytes(), 0));
                    // Uses the same subnet and ip as the second block of the infected group, so
                    // the two devices share an IPv4 address.
                    DbInitializer.AddDevice(context, groupInfected2.Id, subnet, subnetMask, ip, Array.Empty<Threat>());
                }
                context.SaveChanges();

                {
                    var subnet = "10.3.0.0";
                    var subnetMask = 16;
                    var ip = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(IPAddress.Parse("203.0.113.0").GetAddressBytes(), 0));
                    DbInitializer.AddDevice(context, groupInfected2.Id, subnet, subnetMask, ip, Array.Empty<Threat>());

                }
                context.SaveChanges();

                {
                    var subnet = "10.3.0.0";
                    var subnetMask = 16;
                    var ip = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(IPAddress.Parse("203.0.113.0").GetAddressBytes(), 0));
                    DbInitializer.AddDevice(context, groupInfected2.Id, subnet, subnetMask, ip, Array.Empty<Threat>());

                }
                // After this save the up-to-date group holds four devices, three of them with the
                // same address.
                context.SaveChanges();
            }

            // Add Server Task for Apply A Policy
            {
                var groupPolicy = new Group()
                {
                    Id = Guid.NewGuid(),
                    Name = "Applying A Policy",
                    ParentId = null,
                    Ordinal = 0,
                };

                // The group is tracked here but not saved until the server task below is saved.
                context.Groups.Add(groupPolicy);

                {
                    var subnet = "10.3.0.0";
                    var subnetMask = 16;
                    var ip = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(IPAddress.Parse("203.0.113.0").GetAddressBytes(), 0));
                    // The one device in this group gets detections drawn from the full threatList.
                    DbInitializer.AddDevice(context, groupPolicy.Id, subnet, subnetMask, ip, threatList);
                }


                // Looks the policy up by name. If InitializePolicies did not create it, policy is
                // null and the property below throws.
                var policy = context.Policies.Where(x => x.Name == "Maximum Endpoint Security").FirstOrDefault();
                // The task's group and the policies it applies are its entries; it is created now
                // (CreationTime).
                var groupApplyPolicy = new ServerTask
                {
                    Name = "Policy",
                    Status = ServerTaskStatus.Waiting,
                    Type = ServerTaskType.Policy,

                    ServerTaskEntries = new List<ServerTaskEntry>
                    {
                        new ServerTaskEntry
                        {
                            // Entry values are stored as strings produced by Guid.ToString: the
                            // group Id here and the chosen policy Id below.
                            Key = "GroupId",
                            Type = ServerTaskEntryType.StringType,
                            Value = groupPolicy.Id.ToString()
                        },
                        new ServerTaskEntry
                        {
                            Id = Guid.NewGuid(),
                            Key = "SelectedPolicyIds",
                            Type = ServerTaskEntryType.StringType,
                            Value = policy.Id.ToString()
                        }
                    },
                };

                context.ServerTasks.Add(groupApplyPolicy);
                // Saves the group, its device and the server task with both of its entries in one
                // call.
                context.SaveChanges();
            }

            // Sets every server task, including ones created before this run, to Waiting (for the
            // agents to connect).
            var serverTaskList = context.ServerTasks.ToList();
            foreach (var task in serverTaskList)
            {
                task.Status = ServerTaskStatus.Waiting;
            }
            context.ServerTasks.UpdateRange(serverTaskList);
            // Saves the Waiting status for every server task read above. On a fresh database this
            // is the Policy task just added, plus any rows that were already stored.
            context.SaveChanges();

            // Add Full Scan Task
            {
                var groupFullScanNowTask = new Group()
                {
                    Id = Guid.NewGuid(),
                    Name = "Full Scan Task",
                    ParentId = null,
                    Ordinal = 0
                };

                // A plain Normal group, which the scan-task lookups below can pick up.
                context.Groups.Add(groupFullScanNowTask);

                {
                    var subnet = "10.3.0.0";
                    var subnetMask = 16;
                    var ip = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(IPAddress.Parse("203.0.113.0").GetAddressBytes(), 0));
                    DbInitializer.AddDevice(context, groupFullScanNowTask.Id, subnet, subnetMask, ip, threatList);
                }

                // Saving here stores the group before the lookups in the next block query the
                // database for the newest Normal group.
                context.SaveChanges();
            }

            {

                // Only Name and IsActive are set on the DTO, so these are the only values it can
                // carry over. Name is read from ToolLocalization when seeding runs.
                var fullScanNowTaskDto = new ScheduledTaskDto
                {
                    Name = ToolLocalization.FullScanTask,
                    IsActive = true,
                };
                // StartDate is the current UTC time, with no repeat settings, unlike the periodic
                // task further down.
                var fullScanNowTaskDtoProperty = new ScheduledTaskProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "Command",
                    TaskType = AgentTaskType.FullScan,
                    StartDate = DateTime.UtcNow
                };


                // Entry on this untracked object gives a detached entry whose CurrentValues can
                // still be set. The object is only tracked once it is added below.
                var fullScanTask = new ScheduledTask();
                // Takes the newest Normal group by CreationTime. The groups added above set no
                // Type, so they are Normal (the enum's default).
                var groupAssignScanTask = context.Groups.OrderByDescending(p => p.CreationTime).FirstOrDefault(x => x.Type == GroupType.Normal);

                // Copies the DTO's matching scalar values onto the new entity. Id, the group and the
                // property are set afterwards so the DTO cannot override them.
                context.Entry(fullScanTask).CurrentValues.SetValues(fullScanNowTaskDto);

                fullScanTask.Id = Guid.NewGuid();
                // The lookup result is used without a null check. The groups added earlier in this
                // method give the query at least one Normal group to find.
                fullScanTask.ScheduledGroups.Add(new ScheduledGroup { GroupId = groupAssignScanTask.Id });
                fullScanTask.ScheduledTaskProperties.Add(fullScanNowTaskDtoProperty);

                context.ScheduledTasks.Add(fullScanTask);
                // Saves the task together with its scheduled group link and its property.
                context.SaveChanges();
            }

            // Add QuickScan task, QuickScan Now task

            {
                var groupQuickScanNowTask = new Group()
                {
                    Id = Guid.NewGuid(),
                    Name = "Quick Scan Task",
                    ParentId = null,
                    Ordinal = 0
                };

                // Added and saved before the quick-scan lookup, so it takes part in the
                // newest-Normal-group query below.
                context.Groups.Add(groupQuickScanNowTask);

                {
                    var subnet = "10.3.0.0";
                    var subnetMask = 16;
                    var ip = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(IPAddress.Parse("203.0.113.0").GetAddressBytes(), 0));
                    DbInitializer.AddDevice(context, groupQuickScanNowTask.Id, subnet, subnetMask, ip, threatList);
                }

                context.SaveChanges();
            }

            {
                var quickScanNowTaskDto = new ScheduledTaskDto
                {
                    Name = ToolLocalization.QuickScanTask,
                    IsActive = true,
                };
                var quickScanNowTaskDtoProperty = new ScheduledTaskProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "Command",
                    TaskType = AgentTaskType.QuickScan,
                    StartDate = DateTime.UtcNow
                };

                var quickScanTask = new ScheduledTask();
                // Repeats the full-scan lookup. The quick scan therefore goes to whichever Normal
                // group is newest by CreationTime at this point.
                var majorGroupTask2 = context.Groups.OrderByDescending(p => p.CreationTime).FirstOrDefault(x => x.Type == GroupType.Normal);

                context.Entry(quickScanTask).CurrentValues.SetValues(quickScanNowTaskDto);

                quickScanTask.Id = Guid.NewGuid();
                quickScanTask.ScheduledGroups.Add(new ScheduledGroup { GroupId = majorGroupTask2.Id });
                quickScanTask.ScheduledTaskProperties.Add(quickScanNowTaskDtoProperty);

                context.ScheduledTasks.Add(quickScanTask);
                // Saves the quick scan task with its group link and property.
                context.SaveChanges();
            }
            {
                // A third scheduled task built the same way as the two scan tasks above, but with
                // a weekly schedule instead of a single start time.
                var periodicFullScanTask = new ScheduledTaskDto
                {
                    Name = ToolLocalization.PeriodicFullScanTask,
                    IsActive = true,
                };
                var periodicFullScanTaskProperty = new ScheduledTaskProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "Command",
                    TaskType = AgentTaskType.FullScan,
                    StartDate = DateTime.UtcNow
                };


                var periodicTask1 = new ScheduledTask();
                // No group was added since the quick-scan lookup, so this query runs over the same
                // set of groups as that one.
                var defaultGroup = context.Groups.OrderByDescending(p => p.CreationTime).FirstOrDefault(x => x.Type == GroupType.Normal);

                context.Entry(periodicTask1).CurrentValues.SetValues(periodicFullScanTask);

                periodicTask1.Id = Guid.NewGuid();
                periodicTask1.ScheduledGroups.Add(new ScheduledGroup { GroupId = defaultGroup.Id });
                // Replaces the current-time StartDate set in the initializer with a fixed UTC
                // start in the past.
                periodicFullScanTaskProperty.StartDate = new DateTime(2019, 3, 6, 9, 0, 0, DateTimeKind.Utc);
                // Weekly, on day 2 of the week (Tuesday) at 08:59, with no end.
                periodicFullScanTaskProperty.TimeType = TimeType.Week;
                periodicFullScanTaskProperty.WeekType = ScheduledWeekType.Tuesday;
                periodicFullScanTaskProperty.Hour = 8;
                periodicFullScanTaskProperty.Minute = 59;
                // IsEnd false leaves the weekly schedule without an end.
                periodicFullScanTaskProperty.IsEnd = false;
                periodicTask1.ScheduledTaskProperties.Add(periodicFullScanTaskProperty);

                context.ScheduledTasks.Add(periodicTask1);
                // Saves the periodic task with its group link and its recurring property.
                context.SaveChanges();
            }
            {
                var groupComputers = new Group()
                {
                    Id = Guid.NewGuid(),
                    Name = "Computers",
                    ParentId = null,
                    Ordinal = 0,
                };

                // This group receives one generated device below and also collects stored devices
                // that have no group.
                context.Groups.Add(groupComputers);

                {
                    var subnet = "10.3.0.0";
                    var subnetMask = 16;
                    var ip = IPAddress.HostToNetworkOrder(BitConverter.ToInt32(IPAddress.Parse("203.0.113.0").GetAddressBytes(), 0));
                    DbInitializer.AddDevice(context, groupComputers.Id, subnet, subnetMask, ip, threatList);
                }

                // Saving here stores the Computers group and its device before Devices is read
                // back in full.
                context.SaveChanges();

                // DESKTOP-SAMPLE1 goes to the infected group and Desktop-SAMPLE2 to the
                // up-to-date group, while a device with no group goes to Computers; the others
                // stay in the groups they were added to. Device names are random here, so those
                // two matches depend on names created elsewhere.
                var deviceList = context.Devices.ToList();
                foreach (var device in deviceList)
                {
                    // The comparison is ordinal and case sensitive. The two checked names differ
                    // only in letter case, and each is sent to a different group.
                    if (device.Name == @"DESKTOP-SAMPLE1")
                    {
                        // Looks the target group up by exact name at the moment of the match. The
                        // query runs again for each matching device.
                        device.GroupId = context.Groups.Where(x => x.Name == @"Enfected Devices With Path").Select(x => x.Id).FirstOrDefault();
                        context.Devices.Update(device);
                        // Each reassignment is saved at once, inside the loop, instead of being
                        // collected for one save after the loop.
                        context.SaveChanges();
                    }
                    else if (device.Name == @"Desktop-SAMPLE2")
                    {
                        device.GroupId = context.Groups.Where(x => x.Name == @"Not Enfected Virus Definition Up To Date Devices").Select(x => x.Id).FirstOrDefault();
                        context.Devices.Update(device);
                        context.SaveChanges();
                    }
                    else if (device.GroupId == null)
                    {
                        device.GroupId = groupComputers.Id;
                        context.Devices.Update(device);
                        context.SaveChanges();
                    }
                }
            }

            // Commits anything still pending. The loop above has already saved each of its own
            // changes.
            context.SaveChanges();

            // The reports belong to the first administrator. On a fresh install no console user
            // exists yet (the first one registers after the start), and no reports are added.
            var firstAdminUser = context.Users.Where(x => x.Role == UserRole.Administrator).FirstOrDefault();

            // Reports
            if (firstAdminUser != null)
            {
                // Each SelectedGroupID runs its own FirstOrDefault over Groups without ordering,
                // so the database decides which group the reports point to.
                var reportList = new List<ReportCriteria> {
                        new ReportCriteria
                        {
                            // Each report gets a new Id and a window from one hour before to one
                            // hour after seeding, both read from the clock separately.
                            Id = Guid.NewGuid(),
                            UserId = firstAdminUser.Id,
                            UserName = firstAdminUser.Name,
                            DeliveryType =  new ReportDeliveryType { Email = true, SaveToFile = true },
                            FileFormat = "pdf",
                            IsForExecutiveSummary = false,
                            IsMultipleGroupFilter = false,
                            Name = "Device Inventory",
                            ReportType = ReportType.Devices,
                            SelectedGroupID = context.Groups.FirstOrDefault().Id,
                            Status = true,
                            StartDate = DateTime.UtcNow.AddHours(-1),
                            EndDate = DateTime.UtcNow.AddHours(+1)
                        },
                        new ReportCriteria
                        {
                            Id = Guid.NewGuid(),
                            UserId = firstAdminUser.Id,
                            UserName = firstAdminUser.Name,
                            DeliveryType = new ReportDeliveryType { Email = true, SaveToFile = true },
                            FileFormat = "pdf",
                            IsForExecutiveSummary = false,
                            IsMultipleGroupFilter = false,
                            Name = "Action Taken",
                            ReportType = ReportType.ActionTaken,
                            SelectedGroupID = context.Groups.FirstOrDefault().Id,
                            Status = true,
                            StartDate = DateTime.UtcNow.AddHours(-1),
                            EndDate = DateTime.UtcNow.AddHours(+1)
                        },
                        new ReportCriteria
                        {
                            Id = Guid.NewGuid(),
                            UserId = firstAdminUser.Id,
                            UserName = firstAdminUser.Name,
                            DeliveryType = new ReportDeliveryType { Email = true, SaveToFile = true },
                            FileFormat = "pdf",
                            IsForExecutiveSummary = false,
                            IsMultipleGroupFilter = false,
                            Name = "Web Scan",
                            ReportType = ReportType.WebScan,
                            SelectedGroupID = context.Groups.FirstOrDefault().Id,
                            Status = true,
                            StartDate = DateTime.UtcNow.AddHours(-1),
                            EndDate = DateTime.UtcNow.AddHours(+1)
                        },
                        new ReportCriteria
                        {
                            Id = Guid.NewGuid(),
                            UserId = firstAdminUser.Id,
                            UserName = firstAdminUser.Name,
                            DeliveryType = new ReportDeliveryType { Email = true, SaveToFile = true },
                            FileFormat = "pdf",
                            IsForExecutiveSummary = false,
                            IsMultipleGroupFilter = false,
                            Name = "Update",
                            ReportType = ReportType.NeedUpdate,
                            SelectedGroupID = context.Groups.FirstOrDefault().Id,
                            Status = true,
                            StartDate = DateTime.UtcNow.AddHours(-1),
                            EndDate = DateTime.UtcNow.AddHours(+1)
                        },
                        new ReportCriteria
                        {
                            Id = Guid.NewGuid(),
                            UserId = firstAdminUser.Id,
                            UserName = firstAdminUser.Name,
                            DeliveryType = new ReportDeliveryType { Email = true, SaveToFile = true },
                            FileFormat = "pdf",
                            IsForExecutiveSummary = false,
                            IsMultipleGroupFilter = false,
                            Name = "Policy Compliance",
                            ReportType = ReportType.PolicyCompliance,
                            SelectedGroupID = context.Groups.FirstOrDefault().Id,
                            Status = true,
                            StartDate = DateTime.UtcNow.AddHours(-1),
                            EndDate = DateTime.UtcNow.AddHours(+1)
                        }
                        };
                context.ReportCriterias.AddRange(reportList);
                // Saves all five report criteria in one call.
                context.SaveChanges();
            }
            if (firstAdminUser != null)
            {
                var reportList = context.ReportCriterias.ToList();
                // Rereads every stored ReportCriteria, so report criteria stored before this run
                // are scheduled here too.
                var scheduleReportList = (from e in reportList
                                          select new ScheduledTaskReport
                                          {
                                              Id = Guid.NewGuid(),
                                              CreationTime = DateTime.UtcNow,
                                              ScheduledTaskId = context.ScheduledTasks.FirstOrDefault().Id,
                                              MainReportCriterias = e,
                                          }).ToList();

                context.ScheduledTaskReports.AddRange(scheduleReportList);
                // Saves one ScheduledTaskReport for each report criteria read above.
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Seeds three policies and the login setting defaults. Only the final SaveChanges persists
        /// the policies, along with any threats already queued in the context.
        /// </summary>
        private static void InitializePolicies(ValvarelDbContext context)
        {
            // PolicyId copies p.Id as it stands right after construction. Adding each property to
            // PolicyProperties also links it through the navigation, which EF uses to set the
            // foreign key when saving.
            var p = new Policy();
            p.Name = "Maximum Endpoint Security";
            // The first two policies share this ProductId; Mobile Security uses a different one.
            p.ProductId = Guid.Parse("91967d6d-de01-41c3-8135-74f4a27624f9");

            // Value holds the ToString of the setting, and Type holds the CLR full name of a
            // sample value. For example, 1 gives System.Int32, true gives System.Boolean and
            // string.Empty gives System.String.
            p.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "AskBeforeDownloadUpdate",
                    State = PolicyPropertyState.Forced,
                    Value = 1.ToString(),
                    PolicyId = p.Id,
                    Type = 1.GetType().FullName
                });

            p.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "UpdateModuleAuto",
                    State = PolicyPropertyState.Forced,
                    Value = true.ToString(),
                    PolicyId = p.Id,
                    Type = 1.GetType().FullName
                });

            p.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "UpdateModuleServer",
                    State = PolicyPropertyState.Forced,
                    Value = 1.ToString(),
                    PolicyId = p.Id,
                    Type = 1.GetType().FullName
                });

            p.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "UpdateModuleUsername",
                    State = PolicyPropertyState.Forced,
                    Value = 1.ToString(),
                    PolicyId = p.Id,
                    Type = 1.GetType().FullName
                });

            p.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "UpdateModulePassword",
                    State = PolicyPropertyState.Forced,
                    Value = 1.ToString(),
                    PolicyId = p.Id,
                    Type = 1.GetType().FullName
                });

            p.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "AutoUpdatePeriod",
                    State = PolicyPropertyState.Forced,
                    Value = 1.ToString(),
                    PolicyId = p.Id,
                    Type = 1.GetType().FullName
                });

            p.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "AllowAutoUpdate",
                    State = PolicyPropertyState.Forced,
                    Value = true.ToString(),
                    PolicyId = p.Id,
                    Type = true.GetType().FullName
                });

            p.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "RealTimeAtStart",
                    State = PolicyPropertyState.Forced,
                    Value = true.ToString(),
                    PolicyId = p.Id,
                    Type = true.GetType().FullName
                });

            p.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "CloseNotifications",
                    State = PolicyPropertyState.Forced,
                    Value = false.ToString(),
                    PolicyId = p.Id,
                    Type = false.GetType().FullName
                });

            p.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "AutoScanUsb",
                    State = PolicyPropertyState.Forced,
                    Value = true.ToString(),
                    PolicyId = p.Id,
                    Type = true.GetType().FullName
                });

            p.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "MaxFileSizeForScanning",
                    State = PolicyPropertyState.Forced,
                    Value = 0.ToString(),
                    PolicyId = p.Id,
                    Type = 0.GetType().FullName
                });

            // Enum settings are stored as their numeric value via Convert.ToInt64, and Type holds
            // the enum's full type name. The value is kept as text like every other property.
            p.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "ThreatDetectionAction",
                    State = PolicyPropertyState.Forced,
                    Value = Convert.ToInt64(ScanAction.Clean).ToString(),
                    PolicyId = p.Id,
                    Type = ScanAction.Clean.GetType().FullName
                });

            // The first policy scans all drives; the silent policy below uses RemovableDrives for
            // the same key.
            p.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "RemovableMediaScanType",
                    State = PolicyPropertyState.Forced,
                    Value = Convert.ToInt64(RemovableMediaScanType.AllDrives).ToString(),
                    PolicyId = p.Id,
                    Type = RemovableMediaScanType.AllDrives.GetType().FullName
                });

            p.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "SystemProtectionActive",
                    State = PolicyPropertyState.Forced,
                    Value = true.ToString(),
                    PolicyId = p.Id,
                    Type = true.GetType().FullName
                });

            p.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "WebProtectionActive",
                    State = PolicyPropertyState.Forced,
                    Value = true.ToString(),
                    PolicyId = p.Id,
                    Type = true.GetType().FullName
                });

            p.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "FirewallActive",
                    State = PolicyPropertyState.Forced,
                    Value = true.ToString(),
                    PolicyId = p.Id,
                    Type = true.GetType().FullName
                });

            p.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "EmailProtectionActive",
                    State = PolicyPropertyState.Forced,
                    Value = true.ToString(),
                    PolicyId = p.Id,
                    Type = true.GetType().FullName
                });

            p.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "RealtimeProtectionActive",
                    State = PolicyPropertyState.Forced,
                    Value = true.ToString(),
                    PolicyId = p.Id,
                    Type = true.GetType().FullName
                });

            // Stores an empty string with Type System.String.
            p.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "TimerDuties",
                    State = PolicyPropertyState.Forced,
                    Value = string.Empty,
                    PolicyId = p.Id,
                    Type = string.Empty.GetType().FullName
                });

            p.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "CloudScanEnable",
                    State = PolicyPropertyState.Forced,
                    Value = true.ToString(),
                    PolicyId = p.Id,
                    Type = true.GetType().FullName
                });

            // The two closing properties use the Disabled state with a false value, unlike the
            // Forced properties above them.
            p.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "IsArchiveScanEnabled",
                    State = PolicyPropertyState.Disabled,
                    Value = false.ToString(),
                    PolicyId = p.Id,
                    Type = false.GetType().FullName
                });

            p.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "IsAssignToUserEnabled",
                    State = PolicyPropertyState.Disabled,
                    Value = false.ToString(),
                    PolicyId = p.Id,
                    Type = false.GetType().FullName
                });

            // Add tracks the policy together with every property in its collection. Nothing is
            // written until the SaveChanges at the end of this method.
            context.Policies.Add(p);


            // Carries the same keys as the first policy, in the same order, except that
            // RealtimeProtectionActive is left out and RemovableMediaScanType is set to
            // RemovableDrives.
            var q = new Policy();
            q.Name = "Silent Endpoint Security";
            q.ProductId = Guid.Parse("91967d6d-de01-41c3-8135-74f4a27624f9");

            q.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "AskBeforeDownloadUpdate",
                    State = PolicyPropertyState.Forced,
                    Value = 1.ToString(),
                    PolicyId = q.Id,
                    Type = 1.GetType().FullName
                });

            q.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "UpdateModuleAuto",
                    State = PolicyPropertyState.Forced,
                    Value = true.ToString(),
                    PolicyId = q.Id,
                    Type = 1.GetType().FullName
                });

            q.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "UpdateModuleServer",
                    State = PolicyPropertyState.Forced,
                    Value = 1.ToString(),
                    PolicyId = q.Id,
                    Type = 1.GetType().FullName
                });

            q.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "UpdateModuleUsername",
                    State = PolicyPropertyState.Forced,
                    Value = 1.ToString(),
                    PolicyId = q.Id,
                    Type = 1.GetType().FullName
                });

            q.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "UpdateModulePassword",
                    State = PolicyPropertyState.Forced,
                    Value = 1.ToString(),
                    PolicyId = q.Id,
                    Type = 1.GetType().FullName
                });

            q.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "AutoUpdatePeriod",
                    State = PolicyPropertyState.Forced,
                    Value = 1.ToString(),
                    PolicyId = q.Id,
                    Type = 1.GetType().FullName
                });

            q.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "AllowAutoUpdate",
                    State = PolicyPropertyState.Forced,
                    Value = true.ToString(),
                    PolicyId = q.Id,
                    Type = true.GetType().FullName
                });

            q.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "RealTimeAtStart",
                    State = PolicyPropertyState.Forced,
                    Value = true.ToString(),
                    PolicyId = q.Id,
                    Type = true.GetType().FullName
                });

            q.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "CloseNotifications",
                    State = PolicyPropertyState.Forced,
                    Value = false.ToString(),
                    PolicyId = q.Id,
                    Type = false.GetType().FullName
                });

            q.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "AutoScanUsb",
                    State = PolicyPropertyState.Forced,
                    Value = true.ToString(),
                    PolicyId = q.Id,
                    Type = true.GetType().FullName
                });

            q.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "MaxFileSizeForScanning",
                    State = PolicyPropertyState.Forced,
                    Value = 0.ToString(),
                    PolicyId = q.Id,
                    Type = 0.GetType().FullName
                });

            q.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "ThreatDetectionAction",
                    State = PolicyPropertyState.Forced,
                    Value = Convert.ToInt64(ScanAction.Clean).ToString(),
                    PolicyId = q.Id,
                    Type = ScanAction.Clean.GetType().FullName
                });

            q.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "RemovableMediaScanType",
                    State = PolicyPropertyState.Forced,
                    Value = Convert.ToInt64(RemovableMediaScanType.RemovableDrives).ToString(),
                    PolicyId = q.Id,
                    Type = RemovableMediaScanType.RemovableDrives.GetType().FullName
                });

            q.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "SystemProtectionActive",
                    State = PolicyPropertyState.Forced,
                    Value = true.ToString(),
                    PolicyId = q.Id,
                    Type = true.GetType().FullName
                });

            q.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "WebProtectionActive",
                    State = PolicyPropertyState.Forced,
                    Value = true.ToString(),
                    PolicyId = q.Id,
                    Type = true.GetType().FullName
                });

            q.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "FirewallActive",
                    State = PolicyPropertyState.Forced,
                    Value = true.ToString(),
                    PolicyId = q.Id,
                    Type = true.GetType().FullName
                });

            q.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "EmailProtectionActive",
                    State = PolicyPropertyState.Forced,
                    Value = true.ToString(),
                    PolicyId = q.Id,
                    Type = true.GetType().FullName
                });

            q.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "TimerDuties",
                    State = PolicyPropertyState.Forced,
                    Value = string.Empty,
                    PolicyId = q.Id,
                    Type = string.Empty.GetType().FullName
                });

            q.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "CloudScanEnable",
                    State = PolicyPropertyState.Forced,
                    Value = true.ToString(),
                    PolicyId = q.Id,
                    Type = true.GetType().FullName
                });

            q.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "IsArchiveScanEnabled",
                    State = PolicyPropertyState.Disabled,
                    Value = false.ToString(),
                    PolicyId = q.Id,
                    Type = false.GetType().FullName
                });

            q.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "IsAssignToUserEnabled",
                    State = PolicyPropertyState.Disabled,
                    Value = false.ToString(),
                    PolicyId = q.Id,
                    Type = false.GetType().FullName
                });

            context.Policies.Add(q);

            // Has a shorter key set and its own ProductId. FileTypeToScan appears only here;
            // CloseNotifications is Disabled here but Forced in the other two, and
            // IsAssignToUserEnabled is Forced here but Disabled in the other two.
            var r = new Policy();
            r.Name = "Mobile Security";
            r.ProductId = Guid.Parse("599470e4-0c97-4f7c-9a75-73045b9c8a6d");

            r.PolicyProperties.Add(new PolicyProperty
            {
                Id = Guid.NewGuid(),
                Name = "FileTypeToScan",
                State = PolicyPropertyState.Forced,
                Value = 1.ToString(),
                PolicyId = r.Id,
                Type = 1.GetType().FullName
            });

            r.PolicyProperties.Add(new PolicyProperty
            {
                Id = Guid.NewGuid(),
                Name = "UpdateModuleAuto",
                State = PolicyPropertyState.Forced,
                Value = true.ToString(),
                PolicyId = r.Id,
                Type = 1.GetType().FullName
            });

            r.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "AllowAutoUpdate",
                    State = PolicyPropertyState.Forced,
                    Value = true.ToString(),
                    PolicyId = r.Id,
                    Type = true.GetType().FullName
                });

            r.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "RealTimeAtStart",
                    State = PolicyPropertyState.Forced,
                    Value = true.ToString(),
                    PolicyId = r.Id,
                    Type = true.GetType().FullName
                });

            r.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "CloseNotifications",
                    State = PolicyPropertyState.Disabled,
                    Value = false.ToString(),
                    PolicyId = r.Id,
                    Type = false.GetType().FullName
                });

            r.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "ThreatDetectionAction",
                    State = PolicyPropertyState.Forced,
                    Value = Convert.ToInt64(ScanAction.Clean).ToString(),
                    PolicyId = r.Id,
                    Type = ScanAction.Clean.GetType().FullName
                });

            r.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "SystemProtectionActive",
                    State = PolicyPropertyState.Forced,
                    Value = true.ToString(),
                    PolicyId = r.Id,
                    Type = true.GetType().FullName
                });

            r.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "CloudScanEnable",
                    State = PolicyPropertyState.Forced,
                    Value = true.ToString(),
                    PolicyId = r.Id,
                    Type = true.GetType().FullName
                });

            r.PolicyProperties.Add(
                new PolicyProperty
                {
                    Id = Guid.NewGuid(),
                    Name = "IsAssignToUserEnabled",
                    State = PolicyPropertyState.Forced,
                    Value = false.ToString(),
                    PolicyId = r.Id,
                    Type = false.GetType().FullName
                });

            // After this Add, all three policies and their properties are tracked and waiting for
            // the final save.
            context.Policies.Add(r);

            var maxFailedLoginEnabledSetting = new DataContracts.SettingEntryDto
            {
                Key = "MaxFailedLoginAttemptsEnable",
                Value = false.ToString()
            };

            // Settings go through SetSettingValue and are persisted by the SaveChanges at the end
            // of this method.
            context.SetSettingValue(maxFailedLoginEnabledSetting.Key, maxFailedLoginEnabledSetting.Value.Trim());

            // Values are plain strings. The Trim calls leave these literals unchanged.
            var maxFailedLoginAttemptsSetting = new SettingEntryDto
            {
                Key = "MaxFailedLoginAttempts",
                Value = "5"
            };

            context.SetSettingValue(maxFailedLoginAttemptsSetting.Key, maxFailedLoginAttemptsSetting.Value.Trim());

            var captchaEnabledSetting = new SettingEntryDto
            {
                Key = "MaxFailedLoginAttemptsEnableCaptcha",
                Value = false.ToString()
            };

            context.SetSettingValue(captchaEnabledSetting.Key, captchaEnabledSetting.Value.Trim());

            // Built here but written only after the IsAssignToUserEnabled setting, just before the
            // final save.
            var maxFailedCaptchaAttemptsSetting = new SettingEntryDto
            {
                Key = "MaxFailedLoginAttemptsCaptcha",
                Value = "5"
            };

            
            var assignToUserSetting = new SettingEntryDto
            {
                Key = "IsAssignToUserEnabled",
                Value = false.ToString()
            };

            context.SetSettingValue(assignToUserSetting.Key, assignToUserSetting.Value.Trim());

            context.SetSettingValue(maxFailedCaptchaAttemptsSetting.Key, maxFailedCaptchaAttemptsSetting.Value.Trim());

            // Commits the three policies, the five settings and anything else the context is
            // tracking, such as pending grouping attribute changes.
            context.SaveChanges();
        }

        /// <summary>
        /// Adds all 36 default MIME types without checking for existing rows, then rewrites every
        /// stored EnableDeviceControl policy property in camel case.
        /// </summary>
        private static void InitializeMimeTypes(ValvarelDbContext context)
        {
            var MimeTypesTEST = new MimeTypes();

            foreach (var MimeTypeDefault in _defaultMimeTypes)
            {
                MimeTypesTEST = new MimeTypes();
                MimeTypesTEST.MimeType = MimeTypeDefault;

                // Each pass adds a new object. Adding the same instance twice would leave only one
                // tracked row.
                context.MimeTypes.Add(MimeTypesTEST);
            }

            context.SaveChanges();

            // Include loads each policy's properties with it, so the search for
            // EnableDeviceControl runs in memory over already loaded data.
            var policyList = context.Policies.Include(x => x.PolicyProperties).ToList();
            foreach (var policy in policyList)
            {
                // Only the first property with that name is taken; any further property with the
                // same name is left as stored.
                var value = policy.PolicyProperties.FirstOrDefault(x => x.Name == "EnableDeviceControl");
                // value is a PolicyProperty, so comparing it to a string is always unequal. The
                // test only guards against null.
                if (value != null && !value.Equals("mimeTypes"))
                {
                    // Re-serialises stored EnableDeviceControl JSON to camelCase. JSON that cannot
                    // be parsed throws here.
                    var dcObj = JsonConvert.DeserializeObject<EnableDeviceControlDto>(value.Value.ToString());
                    // A JSON null literal deserialises to null, which skips the rewrite for that
                    // policy.
                    if (dcObj != null)
                    {
                        // Camel casing changes the key names, so a MediaTypes property is written
                        // as mediaTypes. That key is what InitializeMediaTypes checks for. Each
                        // rewrite is saved at once.
                        value.Value = JsonConvert.SerializeObject(dcObj, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
                        context.SaveChanges();
                    }
                }
            }
        }

        private static void InitializeMediaTypes(ValvarelDbContext context)
        {
            // One variable is reused, but every block creates a new object, so thirteen separate
            // rows are tracked.
            var mediaType = new MediaTypes();
            mediaType.MediaName = "USB Drives";
            // USB Drives and Wireless Ethernet share the all-zero ClassId. Lookups by ClassId
            // cannot tell these two apart.
            mediaType.ClassId = Guid.Parse("00000000-0000-0000-0000-000000000000");
            context.MediaTypes.Add(mediaType);

            mediaType = new MediaTypes();
            mediaType.MediaName = "CD/DVD";
            mediaType.ClassId = Guid.Parse("4d36e965-e325-11ce-bfc1-08002be10318");
            context.MediaTypes.Add(mediaType);

            mediaType = new MediaTypes();
            mediaType.MediaName = "Bluetooth Devices";
            mediaType.ClassId = Guid.Parse("e0cbf06c-cd8b-4647-bb8a-263b43f0f974");
            context.MediaTypes.Add(mediaType);

            mediaType = new MediaTypes();
            mediaType.MediaName = "Network Adapter";
            mediaType.ClassId = Guid.Parse("4d36e972-e325-11ce-bfc1-08002be10318");
            context.MediaTypes.Add(mediaType);

            mediaType = new MediaTypes();
            mediaType.MediaName = "Imaging Device";
            mediaType.ClassId = Guid.Parse("6bdd1fc6-810f-11d0-bec7-08002be2092f");
            context.MediaTypes.Add(mediaType);

            mediaType = new MediaTypes();
            mediaType.MediaName = "Wireless Ethernet";
            mediaType.ClassId = Guid.Parse("00000000-0000-0000-0000-000000000000");
            context.MediaTypes.Add(mediaType);

            mediaType = new MediaTypes();
            mediaType.MediaName = "Printers";
            mediaType.ClassId = Guid.Parse("4d36e979-e325-11ce-bfc1-08002be10318");
            context.MediaTypes.Add(mediaType);

            mediaType = new MediaTypes();
            mediaType.MediaName = "Smart Card Readers";
            mediaType.ClassId = Guid.Parse("50dd5230-ba8a-11d1-bf5d-0000f805f530");
            context.MediaTypes.Add(mediaType);

            mediaType = new MediaTypes();
            mediaType.MediaName = "Modem";
            mediaType.ClassId = Guid.Parse("4d36e96d-e325-11ce-bfc1-08002be10318");
            context.MediaTypes.Add(mediaType);

            mediaType = new MediaTypes();
            mediaType.MediaName = "Disk Drives";
            mediaType.ClassId = Guid.Parse("4d36e967-e325-11ce-bfc1-08002be10318");
            context.MediaTypes.Add(mediaType);

            mediaType = new MediaTypes();
            mediaType.MediaName = "Storage Volumes";
            mediaType.ClassId = Guid.Parse("71a27cdd-812a-11d0-bec7-08002be2092f");
            context.MediaTypes.Add(mediaType);

            mediaType = new MediaTypes();
            mediaType.MediaName = "Floppy Disk Controllers";
            mediaType.ClassId = Guid.Parse("4d36e969-e325-11ce-bfc1-08002be10318");
            context.MediaTypes.Add(mediaType);

            mediaType = new MediaTypes();
            mediaType.MediaName = "Portable Devices";
            mediaType.ClassId = Guid.Parse("eec5ad98-8080-425f-922a-dabf3de3f69a");
            context.MediaTypes.Add(mediaType);

            // Saves all thirteen media types before the policy pass below reads the policies.
            context.SaveChanges();

            // Same policy scan as in InitializeMimeTypes. This pass turns the bitmask stored in
            // MediaTypes into names in MediaTypeList.
            var policyList = context.Policies.Include(x => x.PolicyProperties).ToList();
            foreach (var policy in policyList)
            {
                var value = policy.PolicyProperties.FirstOrDefault(x => x.Name == "EnableDeviceControl");
                if (value != null)
                {

                    // Parsing happens before the mediaTypes check, so text that is not valid JSON
                    // throws even for a property that would not be converted.
                    var dcObj = JsonConvert.DeserializeObject<EnableDeviceControlDto>(value.Value.ToString());

                    // Converts only JSON that contains "mediaTypes". For each flag set in the
                    // bitmask, it adds the matching name from the media type table above.
                    if (dcObj != null && value.Value.ToString().Contains("mediaTypes"))
                    {
                        // A zero mask adds no names, but the JSON is still re-serialised and saved
                        // below.
                        if (dcObj.MediaTypes != 0)
                        {
                            // Selected USB media are also copied into the whitelist. Running this
                            // twice adds duplicates to both lists.
                            if (((MediaType)(int)dcObj.MediaTypes).HasFlag(MediaType.USB))
                            {
                                // Names are appended in the order of these checks. Example: a mask
                                // with the USB and Printer flags set adds USB Drives and then
                                // Printers.
                                dcObj.MediaTypeList.Add("USB Drives");

                                // Count is read without a null check. An empty list skips the
                                // copy.
                                if (dcObj.SelectedUsbMedia.Count != 0)
                                {
                                    dcObj.SelectedUsbMedia.ForEach(eachMedia =>
                                    {
                                        dcObj.SelectedWhitelistMedia.Add(eachMedia);
                                    });
                                }
                            }
                            if (((MediaType)(int)dcObj.MediaTypes).HasFlag(MediaType.CDDVD))
                            {
                                dcObj.MediaTypeList.Add("CD/DVD");
                            }
                            if (((MediaType)(int)dcObj.MediaTypes).HasFlag(MediaType.Bluetooth))
                            {
                                dcObj.MediaTypeList.Add("Bluetooth Devices");
                            }
                            if (((MediaType)(int)dcObj.MediaTypes).HasFlag(MediaType.Wifi))
                            {
                                dcObj.MediaTypeList.Add("Wireless Ethernet");
                            }
                            if (((MediaType)(int)dcObj.MediaTypes).HasFlag(MediaType.Printer))
                            {
                                dcObj.MediaTypeList.Add("Printers");
                            }
                            if (((MediaType)(int)dcObj.MediaTypes).HasFlag(MediaType.SmartCardReaders))
                            {
                                dcObj.MediaTypeList.Add("Smart Card Readers");
                            }
                            if (((MediaType)(int)dcObj.MediaTypes).HasFlag(MediaType.Modem))
                            {
                                dcObj.MediaTypeList.Add("Modem");
                            }
                            if (((MediaType)(int)dcObj.MediaTypes).HasFlag(MediaType.DiskDrives))
                            {
                                dcObj.MediaTypeList.Add("Disk Drives");
                            }
                            if (((MediaType)(int)dcObj.MediaTypes).HasFlag(MediaType.StorageVolumes))
                            {
                                dcObj.MediaTypeList.Add("Storage Volumes");
                            }
                            if (((MediaType)(int)dcObj.MediaTypes).HasFlag(MediaType.FloppyDiskControllers))
                            {
                                dcObj.MediaTypeList.Add("Floppy Disk Controllers");
                            }
                            if (((MediaType)(int)dcObj.MediaTypes).HasFlag(MediaType.PortableDevices))
                            {
                                dcObj.MediaTypeList.Add("Portable Devices");
                            }
                        }
                        // Written back in camel case and saved once for each converted policy.
                        value.Value = JsonConvert.SerializeObject(dcObj, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() });
                        context.SaveChanges();
                    }
                }
            }
        }

        private static void UpdateMimeTypes(ValvarelDbContext context)
        {
            // A null CreatedByUserId marks a row the system created. Rows added by users are never
            // loaded here, so they survive a reseed.
            var mimeTypes = context.MimeTypes.Where(x => x.CreatedByUserId == null).ToList();

            // 34 is below the 36 defaults. Only when fewer system-created entries exist are all of
            // them dropped and the full list reseeded; user-created entries are untouched.
            if (mimeTypes.Count < 34)
            {
                foreach (var x in mimeTypes)
                {
                    context.MimeTypes.Remove(x);
                }

                // The deletions are saved in their own SaveChanges before any defaults are added
                // again.
                context.SaveChanges();

                var MimeTypesTEST = new MimeTypes();

                foreach (var MimeTypeDefault in _defaultMimeTypes)
                {
                    MimeTypesTEST = new MimeTypes();
                    MimeTypesTEST.MimeType = MimeTypeDefault;

                    context.MimeTypes.Add(MimeTypesTEST);
                }

                // Saves the full default list again, so after a reseed the system rows match
                // _defaultMimeTypes.
                context.SaveChanges();
            }
        }

        private static void CreateDefaultValvarelServers(ValvarelDbContext context, string connectionString)
        {
            // This builds a query without running it. Each Any below runs its own query, so the
            // later check also sees a row inserted in between.
            var remoteAdmins = context.RemoteAdmins.AsNoTracking();

            // Host is compared exactly with the configured audience, so a differently written host
            // adds a further row.
            if (!remoteAdmins.Any(x => x.Host == ValvarelWebHost.GetAudience()))
            {
                // The first row ever stored becomes Master and later ones Slave. Description
                // follows the same test, which is run a second time.
                var server = new RemoteAdmin()
                {
                    Host = ValvarelWebHost.GetAudience(),
                    Status = ServerStatus.Online,
                    MasterSlaveStatus = context.RemoteAdmins.Any()
                                       ? MasterSlaveStatus.Slave
                                       : MasterSlaveStatus.Master,
                    Name = "LansaRa Security Center",

                    Description = context.RemoteAdmins.Any()
                                       ? "Slave"
                                       : "Master"
                };

                context.RemoteAdmins.Add(server);
                context.SaveChanges();
            }


            // When the block above inserted a row, this query already sees it, so the rename pass
            // runs on every start.
            if (remoteAdmins.Any())
            {
                // Renames through tracked rows, read before the loop saves.
                foreach (var remoteAdmin in context.RemoteAdmins.ToList())
                {
                    // Only this exact old name is renamed. Each match is saved at once.
                    if (remoteAdmin.Name == "LansaRa Remote Admin")
                    {
                        remoteAdmin.Name = "LansaRa Security Center";
                        context.SaveChanges();
                    }
                }
            }

            // Any database-server entry counts. Only when none exists is one built from the
            // connection string.
            var server1 = context.ValvarelServers.FirstOrDefault(x => x.Type == ValvarelServerType.DatabaseServer);
            if (server1 == null)
            {
                // Parses Key=Value segments that are separated by ";". The prefixes are case and
                // space sensitive, so "server=" is ignored. A User ID switches authentication to
                // custom. The password is stored encrypted.
                var connectionStringSpanList = connectionString.Split(";");
                // Split always returns at least one element, even for an empty string. A server
                // row is therefore added even when no segment matches a prefix.
                if (connectionStringSpanList.Any())
                {
                    const string server0 = "Server=";
                    const string database = "Database=";
                    const string user = "User ID=";
                    const string password = "Password=";
                    var server = new ValvarelServer
                    {
                        Type = ValvarelServerType.DatabaseServer,
                        Name = "LansaRa Security Center",

                        Description = "Default Server",
                        AuthenticationType = DatabaseAuthenticationType.SQL,
                    };

                    foreach (var credentialString in connectionStringSpanList)
                    {
                        // Replace strips every occurrence of the prefix text in the segment, not
                        // just the leading one.
                        if (credentialString.StartsWith(server0))
                        {
                            server.DatabaseServerName = credentialString.Replace(server0, "");
                        }
                        if (credentialString.StartsWith(database))
                        {
                            server.DatabaseName = credentialString.Replace(database, "");
                        }
                        if (credentialString.StartsWith(user))
                        {
                            server.UserName = credentialString.Replace(user, "");
                            // Only a User ID segment moves the entry off the SQL authentication
                            // type it starts with.
                            server.AuthenticationType = DatabaseAuthenticationType.CustomAuthentication;
                        }
                        if (credentialString.StartsWith(password))
                        {
                            // Only the text after the prefix is encrypted. The other fields are
                            // stored exactly as read.
                            server.Password = StringEncryptor.Encrypt(credentialString.Replace(password, ""), "ENCRYPTION_KEY_PLACEHOLDER");
                        }
                    }

                    context.ValvarelServers.Add(server);
                    // The new database-server row is saved at once, before the update servers are
                    // checked below.
                    context.SaveChanges();
                }
            }
            else if (server1.Name == "LansaRa Remote Administrator")
            {
                // Renames the existing database-server entry only when it still carries this exact
                // old name.
                server1.Name = "LansaRa Security Center";
                context.SaveChanges();
            }


            // With no update server yet, both the online and the local entries are added.
            // Otherwise only the online entry's host is refreshed.
            if (!context.ValvarelServers.Any(x => x.Type == ValvarelServerType.UpdateServer))
            {
                // Both new rows share Type and Name and differ only in Description and Host.
                // Description is what the else branch uses to find the online entry.
                context.ValvarelServers.Add(new ValvarelServer
                {
                    Type = ValvarelServerType.UpdateServer,
                    Name = "LansaRa Update Server",
                    Description = "Default Online Server",
                    Host = ValvarelWebHost.GetUpdateUrl()
                });

                context.ValvarelServers.Add(new ValvarelServer
                {
                    Type = ValvarelServerType.UpdateServer,
                    Name = "LansaRa Update Server",
                    Description = "Default Local Server",
                    Host = ValvarelWebHost.GetHostAndPort()
                });

                context.SaveChanges();
            }
            else
            {
                // When no row matches this exact Description, nothing is refreshed.
                var updateServer = context.ValvarelServers.FirstOrDefault(x => x.Type == ValvarelServerType.UpdateServer && x.Description == "Default Online Server");
                if (updateServer != null)
                {
                    // On each start the host is set again from the currently configured update
                    // URL.
                    updateServer.Host = ValvarelWebHost.GetUpdateUrl();
                    context.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Adds each built-in dynamic group once by Type. Nothing is saved here, so the caller must
        /// call SaveChanges.
        /// </summary>
        private static void CreateDefaultDynamicGroups(ValvarelDbContext context)
        {
            // Each Any runs its own query, so groups queued earlier in the same call are not
            // visible to it. Because every check uses a different Type, this cannot add a group
            // twice within one call.
            if (!context.Groups.Any(x => x.Type == GroupType.WindowsMachines))
            {
                context.Groups.Add(new Group { Name = "Windows Computers", Type = GroupType.WindowsMachines });
            }

            if (!context.Groups.Any(x => x.Type == GroupType.NotUpToData))
            {
                context.Groups.Add(new Group { Name = "Computers with outdated virus signature database", Type = GroupType.NotUpToData });
            }

            if (!context.Groups.Any(x => x.Type == GroupType.LinuxMachines))
            {
                context.Groups.Add(new Group { Name = "Linux Computers", Type = GroupType.LinuxMachines });
            }

            if (!context.Groups.Any(x => x.Type == GroupType.MacOSMachines))
            {
                context.Groups.Add(new Group { Name = "Mac Computers", Type = GroupType.MacOSMachines });
            }

            if (!context.Groups.Any(x => x.Type == GroupType.AndroidDevices))
            {
                context.Groups.Add(new Group { Name = "Android Devices", Type = GroupType.AndroidDevices });
            }

            if (!context.Groups.Any(x => x.Type == GroupType.IOSDevices))
            {
                context.Groups.Add(new Group { Name = "iOS Devices", Type = GroupType.IOSDevices });
            }
        }

        /// <summary>
        /// Pairs a value with an integer weight for GetRandomValue. The weights are relative, so
        /// their total does not need to be 100.
        /// </summary>
        private class WeightedValue<T>
        {
            public WeightedValue(T value, int weight)
            {
                Value = value;
                Weight = weight;
            }

            public T Value { get; }
            public int Weight { get; }

            public static WeightedValue<T> GetRandomValue(IEnumerable<WeightedValue<T>> values, Random rng)
            {
                // values is enumerated twice: once here to sum the weights and once below to walk
                // them.
                int sum = values.Sum(x => x.Weight);
                // rand falls in [0, sum). Each item takes a slice as wide as its weight, so the
                // chance of an item is weight / sum. Example: weights 8 and 2 give 80% and 20%. A
                // sum of zero makes Next(0) return 0, no item matches, and the method throws.
                int rand = rng.Next(sum);
                // Example with weights 60, 5, 5, 10 and 20: rand 63 is not below 60 and drops to
                // 3, which is below 5, so the second value is returned.
                foreach (var item in values)
                {
                    if (rand < item.Weight)
                    {
                        return item;
                    }

                    rand -= item.Weight;
                }
                // Reached only when every weight is zero or the sequence is empty. Negative
                // weights can also end up here.
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Creates the agent for a device and queues its random detection history. Nothing is saved
        /// here; the caller saves the agent, the device and the log entries together.
        /// </summary>
        private static void AddAgent(ValvarelDbContext context, Guid deviceId, string ipAddress, IEnumerable<Threat> threatIdArray)
        {
            // HostAddress is the integer form of the device's IPv4 string as computed by IPHelper.
            // The engine and database version strings are the same for every agent.
            var agent = new Agent
            {
                Id = Guid.NewGuid(),
                DeviceId = deviceId,
                Type = AgentType.EndpointSecurity,
                State = AgentState.Running,
                LastSeenTime = DateTime.UtcNow,
                HostAddress = IPHelper.GetIntFromIpAddress(ipAddress),
                AntivirusEngineVersion = "1.0.0.270",
                AntivirusDatabaseVersion = "170581100"
            };

            context.Agents.Add(agent);

            // Counts the fractional days from _startTime to now. The loop below runs once for each
            // whole or partial day, so the number of detections grows with the time since
            // _startTime.
            var daySpan = (DateTime.UtcNow - _startTime).TotalDays;

            // i is an int compared with a double. Example: a span of 3.2 days runs i = 0, 1, 2 and
            // 3, four iterations.
            for (int i = 0; i < daySpan; i++)
            {
                var daySeed = _rng.Next(100);
                // daySeed is 0..99. With InfectionPercentage at 100 this holds every day, and
                // lower values scale the chance. An empty threat sequence adds no detections at
                // all.
                if (daySeed <= InfectionPercentage && threatIdArray.Any())
                {
                    // Gives 0..ThreatsPerDay-1 detections a day, so 0 to 2 with the current
                    // constant. ThreatsPerDay itself is never reached.
                    var threatsPerDay = _rng.Next(ThreatsPerDay);

                    for (int j = 0; j < threatsPerDay; j++)
                    {
                        // hour = 8-20
                        var hour = 8 + _rng.Next(13);
                        // minute = 00-59
                        var minutes = _rng.Next(60);
                        // Seconds are drawn from 0 to 59, like the minutes.
                        var seconds = _rng.Next(60);
                        // Detections are placed at 08:00:00 to 20:59:59 UTC on day i after
                        // _startTime.
                        var detectedAt = _startTime.AddDays(i).AddHours(hour).AddMinutes(minutes).AddSeconds(seconds);
                        // threatIdArray is counted and indexed on every pick. For the List passed
                        // in from Initialize, both operations use the list's indexer.
                        var threat = GetRandomItem(threatIdArray);
                        var location = GetRandomItem(_locationList);
                        // Threats that are neither file nor URL type produce no log entry.
                        if (threat.ThreatType == ThreatType.File)
                        {
                            // Size comes from Next(100_000), which gives 0 to 99,999, so sizes run
                            // from 21,634 to 121,633.
                            var threatLogEntry = new FileScanLogEntry
                            {
                                Id = Guid.NewGuid(),
                                AgentId = agent.Id,
                                ThreatId = threat.Id,
                                DetectedAt = detectedAt == DateTime.MinValue ? DateTime.UtcNow : detectedAt,
                                Fingerprint = Guid.NewGuid().ToString("N"),
                                Size = 21634 + _rng.Next(100_000),
                                Location = location,
                                Action = ScanAction.Clean,
                            };
                            context.FileScanLogEntries.Add(threatLogEntry);
                        }
                        else if (threat.ThreatType == ThreatType.Url)
                        {
                            var urlThreat = new UrlScanLogEntry
                            {
                                Id = Guid.NewGuid(),
                                AgentId = agent.Id,
                                ThreatId = threat.Id,
                                DetectedAt = detectedAt == DateTime.MinValue ? DateTime.UtcNow : detectedAt,
                            };
                            // URL entries carry only the agent, the threat and the detection time;
                            // the drawn location is not stored for them.
                            context.UrlScanLogEntries.Add(urlThreat);

                        }


                    }
                }
            }
        }

        /// <summary>
        /// Appends 7 uppercase alphanumeric characters to prefix, giving 36^7 possible names, so
        /// duplicates are possible.
        /// </summary>
        private static string GenerateRandomDeviceName(string prefix)
        {
            var sb = new StringBuilder(prefix);

            const string alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            for (int i = 0; i < 7; i++)
            {
                // Next(36) indexes the 36-character alphabet with equal chance. AddDevice passes
                // an empty prefix, so the result is just the seven characters, for example
                // 4K0Z9QA.
                var ri = _rng.Next(alphabet.Length);
                var c = alphabet[ri];
                sb.Append(c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// The weights total 100, so each one reads directly as a percentage: 60 of 100 devices on
        /// average get the first version string.
        /// </summary>
        private static string GenerateRandomWindowsVersion()
        {
            var weightedValues = new[]
            {
                new WeightedValue<string>("10.0.14393", 60),
                new WeightedValue<string>("6.3.9600", 5),
                new WeightedValue<string>("6.3.9200", 5),
                new WeightedValue<string>("6.2.9200", 10),
                new WeightedValue<string>("6.1.7601", 20),
            };

            return WeightedValue<string>.GetRandomValue(weightedValues, _rng).Value;
        }

        /// <summary>
        /// Amd64 is four times as likely as X86.
        /// </summary>
        private static DeviceArchitecture GenerateRandomArchitecture()
        {
            var weightedValues = new[]
            {
                new WeightedValue<DeviceArchitecture>(DeviceArchitecture.Amd64, 8),
                new WeightedValue<DeviceArchitecture>(DeviceArchitecture.X86, 2),
            };

            return WeightedValue<DeviceArchitecture>.GetRandomValue(weightedValues, _rng).Value;
        }

        /// <summary>
        /// With one entry of weight 1 the same name is always returned. The weighted draw still
        /// consumes one value from _rng, which shifts every later random value.
        /// </summary>
        private static string GenerateRandomNetworkAdapterName()
        {
            var weightedValues = new[]
            {
                new WeightedValue<string>("Intel(R) PRO/1000 MT Desktop Adapter", 1),
            };

            return WeightedValue<string>.GetRandomValue(weightedValues, _rng).Value;
        }

        private static string GenerateRandomNetworkAdapterMac()
        {
            // The vendor prefix is fixed and the last three octets are random, for example
            // 00-0E-0C-1A-FF-03.
            var mac = new StringBuilder("00-0E-0C");
            for (int i = 0; i < 3; i++)
            {
                var r8 = _rng.Next(256);
                // The X2 format pads to two uppercase hex digits, so 3 becomes 03 and 255 becomes
                // FF.
                mac.AppendFormat("-{0:X2}", r8);
            }

            return mac.ToString();
        }

        /// <summary>
        /// ip is expected in network order as produced by callers, and subnetMask is a prefix
        /// length from 0 to 31. The agent is added before the device, and both are saved by the
        /// caller.
        /// </summary>
        private static void AddDevice(ValvarelDbContext context, Guid groupId, string subnet, int subnetMask, int ip, IEnumerable<Threat> threatIdArray)
        {
            // ComputerName and MachineName share the same random part and differ only in the
            // letter case of their prefix.
            var name = GenerateRandomDeviceName("");

            var computerName = $"DESKTOP-{name}";
            var machineName = $"Desktop-{name}";

            // PlatformName is derived from this same version string, so the two always agree.
            var platformVersion = GenerateRandomWindowsVersion();
            var device = new Device
            {
                Id = Guid.NewGuid(),
                GroupId = groupId,
                Name = computerName,
                PlatformType = DevicePlatform.Windows,
                PlatformProductType = DevicePlatformProductType.Workstation,
                PlatformVersion = platformVersion,
                PlatformName = PlatformInfo.GetPlatformName(DevicePlatform.Windows, DevicePlatformProductType.Workstation, DevicePlatformSuiteMask.None, platformVersion),
                Architecture = GenerateRandomArchitecture()
            };

            // Every generated device shares MachineGuid "0", so it cannot tell devices apart.
            device.DeviceIdentifiers.Add(new DeviceIdentifier { Id = Guid.NewGuid(), Type = DeviceIdentifierType.MachineGuid, Value = "0" });
            device.DeviceIdentifiers.Add(new DeviceIdentifier { Id = Guid.NewGuid(), Type = DeviceIdentifierType.ComputerName, Value = computerName });
            device.DeviceIdentifiers.Add(new DeviceIdentifier { Id = Guid.NewGuid(), Type = DeviceIdentifierType.MachineName, Value = machineName });
            device.DeviceIdentifiers.Add(new DeviceIdentifier { Id = Guid.NewGuid(), Type = DeviceIdentifierType.Workgroup, Value = "WORKGROUP" });

            var ipAddress = IPAddress.Parse(subnet);
            var ipAddressBytes = ipAddress.GetAddressBytes();
            // BitConverter reads the four address bytes in memory order, so on a little-endian
            // machine the first octet lands in the lowest byte of addressInt.
            var addressInt = BitConverter.ToUInt32(ipAddressBytes, 0);
            // Builds a mask of the low subnetMask bits, which are the first subnetMask bits of the
            // address in memory byte order. Example: subnetMask 16 gives 0x0000FFFF, keeping the
            // first two octets of the subnet. 1 << 32 wraps to 1 in C#, so a mask of 32 yields 0
            // instead of all ones.
            var mask = (uint)(1 << subnetMask) - 1;
            // Example on a little-endian machine with a 16-bit prefix: subnet octets a.b.c.d and
            // caller ip octets w.x.y.z combine to a.b.y.z, because the second HostToNetworkOrder
            // restores the memory order of ip.
            addressInt = addressInt & mask | ((uint)IPAddress.HostToNetworkOrder(ip) & ~mask);
            var networkIpAddr = new IPAddress(BitConverter.GetBytes(addressInt));

            // IPv4SubnetMask stores the prefix length as text, for example 16, and IPv4Subnet
            // keeps the subnet string as passed in.
            device.NetworkAdapters.Add(
                new NetworkAdapter
                {
                    Name = GenerateRandomNetworkAdapterName(),
                    Mac = GenerateRandomNetworkAdapterMac(),
                    IPv4Address = networkIpAddr.ToString(),
                    IPv4SubnetMask = subnetMask.ToString(),
                    IPv4Subnet = subnet
                });

            var now = DateTime.UtcNow;
            // Reads back the adapter just added, so hostAddress is the combined address built
            // above.
            var hostAddress = device.NetworkAdapters.FirstOrDefault().IPv4Address;
            device.LastSeenTime = now;
            device.HostAddress = IPHelper.GetIntFromIpAddress(hostAddress);
            // OldHostAddress keeps the address as text, while HostAddress holds its integer form
            // from IPHelper.
            device.OldHostAddress = hostAddress;

            // threatIdArray is passed through unchanged. An empty sequence gives the agent no
            // detections, whatever the day span.
            AddAgent(context, device.Id, hostAddress, threatIdArray);
            context.Devices.Add(device);
        }

        /// <summary>
        /// Increments ordinal for the caller, so consecutive calls get 0, 1, 2 and so on. A null id
        /// gets a new Guid.
        /// </summary>
        private static Guid AddGroup(ValvarelDbContext context, Guid? id, string name, ref int ordinal)
        {
            id = id ?? Guid.NewGuid();
            // ParentId is null, so every group created here sits at the top level.
            context.Groups.Add(new Group
            {
                Id = id.Value,
                ParentId = null,
                Ordinal = ordinal++,
                Name = name
            });

            return id.Value;
        }

        /// <summary>
        /// For user defined media types to reset CreatedByUserId
        /// </summary>
        /// <param name="context"></param>
        private static void UpdateMediaTypes(ValvarelDbContext context)
        {
            // Lists seven of the thirteen media types that InitializeMediaTypes seeds. USB Drives,
            // CD/DVD, Bluetooth Devices, Network Adapter, Imaging Device and Wireless Ethernet are
            // left as stored.
            var DefaultMediaItems = new List<MediaTypes>();

            var mediaType = new MediaTypes();
            mediaType.MediaName = "Printers";
            mediaType.ClassId = Guid.Parse("4d36e979-e325-11ce-bfc1-08002be10318");
            DefaultMediaItems.Add(mediaType);

            mediaType = new MediaTypes();
            mediaType.MediaName = "Smart Card Readers";
            mediaType.ClassId = Guid.Parse("50dd5230-ba8a-11d1-bf5d-0000f805f530");
            DefaultMediaItems.Add(mediaType);

            mediaType = new MediaTypes();
            mediaType.MediaName = "Modem";
            mediaType.ClassId = Guid.Parse("4d36e96d-e325-11ce-bfc1-08002be10318");
            DefaultMediaItems.Add(mediaType);

            mediaType = new MediaTypes();
            mediaType.MediaName = "Disk Drives";
            mediaType.ClassId = Guid.Parse("4d36e967-e325-11ce-bfc1-08002be10318");
            DefaultMediaItems.Add(mediaType);

            mediaType = new MediaTypes();
            mediaType.MediaName = "Storage Volumes";
            mediaType.ClassId = Guid.Parse("71a27cdd-812a-11d0-bec7-08002be2092f");
            DefaultMediaItems.Add(mediaType);

            mediaType = new MediaTypes();
            mediaType.MediaName = "Floppy Disk Controllers";
            mediaType.ClassId = Guid.Parse("4d36e969-e325-11ce-bfc1-08002be10318");
            DefaultMediaItems.Add(mediaType);

            mediaType = new MediaTypes();
            mediaType.MediaName = "Portable Devices";
            mediaType.ClassId = Guid.Parse("eec5ad98-8080-425f-922a-dabf3de3f69a");
            DefaultMediaItems.Add(mediaType);

            foreach (var item in DefaultMediaItems)
            {
                // Matches by ClassId. Existing rows become system-owned and renamed, and missing
                // ones are added. Saves after each item so that later lookups see the new rows.
                var existingMediaType = context.MediaTypes.FirstOrDefault(x => x.ClassId == item.ClassId);
                if (existingMediaType == null)
                {
                    context.MediaTypes.Add(item);
                }
                else
                {
                    // Clearing CreatedByUserId makes the row system-owned, the same marker
                    // UpdateMimeTypes uses for its rows. The stored name is also reset to the
                    // default.
                    existingMediaType.CreatedByUserId = null;
                    existingMediaType.MediaName = item.MediaName;
                }

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Gives a version string to every policy that lacks one. Policies that already have a
        /// Version are not loaded.
        /// </summary>
        static void UpdatePolicies(ValvarelDbContext context)
        {
            var counter = 0;
            // Versions are assigned in the order the database returns the rows, which the query
            // does not fix.
            var policyList = context.Policies.Where(x => x.Version == null).ToList();
            policyList.ForEach(policy =>
            {
                // Each unversioned policy gets a distinct timestamp, one second apart. Example:
                // now plus 1s, then plus 2s, formatted as yyyyMMddHHmmss.
                policy.Version = DateTime.UtcNow.AddSeconds(++counter).ToString("yyyyMMddHHmmss");
            });

            // Saves all new versions in one call. When no policy lacked a version, this writes
            // nothing.
            context.SaveChanges();
        }
    }
}
