/*
 * Runs the real app in process through WebApplicationFactory, each test on a fresh temporary
 * content root. Pages are rendered with bUnit over the app's own services, and the signing job is
 * watched by subscribing to the same event aggregator that the pages use.
 */
using Bunit;
using EventAggregator.Blazor;
using InvoiceSigner.Data;
using InvoiceSigner.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Quartz;
using Quartz.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Quartz keeps one scheduler of a name per process, so the apps under test run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InvoiceSigner.Tests
{
    // Run through stubs/run.sh: the card made by stubs/card/make-card.sh and the backend stand-in on port 5100.
    public class InvoiceSignerTests
    {
        private const string BackendUrl = "http://127.0.0.1:5100";

        [Fact]
        public async Task CheckNow_FillsTheLogWithTheRunsMessages()
        {
            using var _app = StartApp(NewContentRoot());
            using var _context = NewBunitContext(_app);
            var _page = _context.Render<Pages.Index>();

            // Clicking the page's first button must make a log entry that begins with Starting
            // appear within 30 seconds; the GET of / then checks that the host page is served.
            _page.Find("button").Click();

            _page.WaitForAssertion(() => Assert.StartsWith("Starting", _page.Find(".list-group-item").TextContent), TimeSpan.FromSeconds(30));
            Assert.Contains("<title>DalbeTra Invoice Signer</title>", await _app.CreateClient().GetStringAsync("/"));
        }

        [Fact]
        public async Task ErrorPage_AnswersWithItsRequestId()
        {
            using var _app = StartApp(NewContentRoot());

            Assert.Contains("Request ID:", await _app.CreateClient().GetStringAsync("/Error"));
        }

        [Fact]
        public void Card_SignsOnlyTheGivenCanonical_AndRefusesWrongPinOrCn()
        {
            using var _app = StartApp(NewContentRoot());
            var _card = _app.Services.GetRequiredService<CardService>();

            // Signs with the card's certificate under PIN 1234; the result is Base64 of a detached
            // CMS signature.
            var _signature = Convert.FromBase64String(_card.Sign("INV-9|100.00", _card.ConnectGetCertificate("InvoiceCard", "1234", "Invoice Signer")));

            Verify("INV-9|100.00", _signature);
            // Changing the amount must fail the check, because the detached signature is bound to
            // the exact bytes of the canonical.
            Assert.ThrowsAny<CryptographicException>(() => Verify("INV-9|900.00", _signature));
            // A wrong PIN and an unknown CN must both make ConnectGetCertificate throw.
            Assert.ThrowsAny<Exception>(() => _card.ConnectGetCertificate("InvoiceCard", "9999", "Invoice Signer"));
            Assert.ThrowsAny<Exception>(() => _card.ConnectGetCertificate("InvoiceCard", "1234", "Nobody"));
        }

        [Fact]
        public async Task SigningRun_SignsBothSystemsInBatches_AndGoesOnPastFailingCards()
        {
            using var _app = StartApp(NewContentRoot());
            var _log = new Log(_app);

            // Five cards, in order: a wrong backend password, a wrong PIN, an incomplete card with
            // only a URL, then one good ERP card and one good e-invoice card.
            await _app.Services.GetRequiredService<SettingService>().SetSettings(new Settings
            {
                BatchSize = 3,
                CardSettings = new List<CardSetting>
                {
                    NewCard(SystemType.Erp, "wrong", "1234"),
                    NewCard(SystemType.Einvoice, "secret", "9999"),
                    new CardSetting { SystemUrl = BackendUrl },
                    NewCard(SystemType.Erp, "secret", "1234"),
                    NewCard(SystemType.Einvoice, "secret", "1234")
                }
            });
            // Waits for two Finished Invoice Signer messages, polling every 100 ms for up to 60
            // seconds.
            _log.WaitFor("Finished Invoice Signer", 2);

            // With BatchSize 3 and four records on each good backend, each good card sends 3
            // records and then 1; the failing cards send nothing.
            Assert.Equal(new[] { "Sending 3 records", "Sending 1 records", "Sending 3 records", "Sending 1 records" }, _log.Messages(m => m.StartsWith("Sending")));
            Assert.Contains("Http Error with code Unauthorized", _log.Messages(m => true));
            Assert.Contains("Method C_Login returned CKR_PIN_INCORRECT", _log.Messages(m => true));
            Assert.Contains("Card settings not compeleted ", _log.Messages(m => true));

            // Firing the job by its key once everything is signed must report zero records twice,
            // once for each good card.
            await (await _app.Services.GetRequiredService<ISchedulerFactory>().GetScheduler()).TriggerJob(new JobKey("SigningJob"));
            _log.WaitFor("Got 0 records", 2);
        }

        [Fact]
        public async Task SettingsPage_SavesValidSettings_ThatARestartedAppSchedulesBy()
        {
            var _contentRoot = NewContentRoot();
            using (var _app = StartApp(_contentRoot))
            using (var _context = NewBunitContext(_app))
            {
                var _page = _context.Render<Pages.Settings>();
                // An interval of 5 is below the minimum, so submitting must show the range error
                // and must not write settings.dat.
                _page.Find("input[type=number]").Change("5");
                _page.Find("form").Submit();
                Assert.Contains("IntervalMinutes must be between 10", _page.Markup);
                Assert.False(File.Exists(Path.Combine(_contentRoot, "settings.dat")));

                _page.Find("input[type=number]").Change("15");
                // After the click a fieldset input exists and takes BackendUrl, which later comes
                // back as the only card's SystemUrl.
                _page.Find("button").Click();
                _page.Find("fieldset input").Change(BackendUrl);
                _page.Find("form").Submit();
                _page.WaitForAssertion(() => Assert.Contains("Saved", _page.Markup));
                // Saving must change the running trigger to 15 minutes without a restart.
                Assert.Equal(TimeSpan.FromMinutes(15), await RepeatInterval(_app));
            }

            // A new app on the same content root must read settings.dat back and schedule by it.
            using (var _restarted = StartApp(_contentRoot))
            {
                Assert.Equal(TimeSpan.FromMinutes(15), await RepeatInterval(_restarted));
                Assert.Equal(BackendUrl, (await _restarted.Services.GetRequiredService<SettingService>().GetSettings()).CardSettings.Single().SystemUrl);
            }
        }

        private static WebApplicationFactory<Program> StartApp(string contentRoot)
        {
            // Quartz 3 keeps the first app's logger factory in a static, which that app disposes when it stops.
            LogContext.SetCurrentLogProvider(NullLoggerFactory.Instance);
            return new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseContentRoot(contentRoot));
        }

        private static string NewContentRoot()
        {
            // Each app gets its own temporary content root holding a copy of appsettings.json, so
            // one test does not see another test's saved settings.
            var _contentRoot = Directory.CreateTempSubdirectory("invoice-signer").FullName;
            File.Copy(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), Path.Combine(_contentRoot, "appsettings.json"));
            return _contentRoot;
        }

        private static BunitContext NewBunitContext(WebApplicationFactory<Program> app)
        {
            var _context = new BunitContext();
            // Loose mode makes the pages' JS interop calls return defaults instead of failing.
            _context.JSInterop.Mode = JSRuntimeMode.Loose;
            // Services that bUnit lacks come from a scope of the real app, so the pages share its
            // singletons, such as the event aggregator and the scheduler.
            _context.Services.AddFallbackServiceProvider(app.Services.CreateScope().ServiceProvider);
            return _context;
        }

        private static CardSetting NewCard(SystemType systemType, string systemPassword, string cardPassword)
        {
            return new CardSetting
            {
                SystemType = systemType, SystemUrl = BackendUrl + "/", SystemUserName = "signer", SystemPassword = systemPassword,
                CardName = "InvoiceCard", CardPassword = cardPassword, CertificateSubjectCN = "Invoice Signer"
            };
        }

        private static void Verify(string canonical, byte[] signature)
        {
            var _cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(canonical)), true);
            _cms.Decode(signature);
            // Checks the signature alone, not the certificate chain, and throws
            // CryptographicException on a mismatch.
            _cms.CheckSignature(true);
        }

        private static async Task<TimeSpan> RepeatInterval(WebApplicationFactory<Program> app)
        {
            var _scheduler = await app.Services.GetRequiredService<ISchedulerFactory>().GetScheduler();
            // The trigger is scheduled as a simple trigger, so the cast holds and RepeatInterval
            // is the interval in minutes.
            return ((ISimpleTrigger)await _scheduler.GetTrigger(new TriggerKey("SigningJobTrigger"))).RepeatInterval;
        }

        // What the job publishes to the app's event aggregator, as the home page receives it.
        private class Log : IHandle<UiMessage>
        {
            private readonly List<UiMessage> _messages = new List<UiMessage>();

            public Log(WebApplicationFactory<Program> app)
            {
                // Subscribes to the app's singleton aggregator and so receives what the job
                // publishes.
                app.Services.GetRequiredService<IEventAggregator>().Subscribe(this);
            }

            public Task HandleAsync(UiMessage message)
            {
                // Locked because the job's thread adds messages while the test thread reads them.
                lock (_messages)
                    _messages.Add(message);
                return Task.CompletedTask;
            }

            public List<string> Messages(Func<string, bool> filter)
            {
                lock (_messages)
                    return _messages.Select(m => m.Message).Where(filter).ToList();
            }

            public void WaitFor(string message, int count)
            {
                // Polls every 100 ms, up to 600 times or about 60 seconds, until enough matching
                // messages have arrived.
                for (var _i = 0; _i < 600 && Messages(m => m == message).Count < count; _i++)
                    Thread.Sleep(100);
                Assert.True(Messages(m => m == message).Count >= count, string.Join("\n", Messages(m => true)));
            }
        }
    }
}
