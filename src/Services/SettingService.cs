/*
 * Keeps application settings in an AES-encrypted JSON file in the content root and caches them in
 * memory after the first load. GetSettings reads the file once and falls back to defaults when the
 * file is missing or cannot be decrypted or parsed. CloneSettings hands out an independent copy
 * through a JSON round trip, so edits never touch the cache. SetSettings writes the file, replaces
 * the cache, and reschedules the signing trigger with the new interval.
 */
using InvoiceSigner.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Quartz;
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace InvoiceSigner.Services
{
    public class SettingService
    {
        private readonly IWebHostEnvironment _hostEnvironment;
        private readonly ILogger<SettingService> _logger;
        private readonly string _path;
        private readonly ISchedulerFactory _schedulerFactory;
        private Settings _settings;

        public SettingService(ISchedulerFactory schedulerFactory, ILogger<SettingService> logger, IWebHostEnvironment hostEnvironment)
        {
            _schedulerFactory = schedulerFactory;
            _logger = logger;
            _hostEnvironment = hostEnvironment;
            _path = Path.Combine(_hostEnvironment.ContentRootPath, "settings.dat");
        }

        /// <summary>
        /// The round-trip copy keeps only what System.Text.Json can serialize and read back;
        /// callers edit it and pass it to SetSettings.
        /// </summary>
        public async Task<Settings> CloneSettings()
        {
            var _existingSettings = await GetSettings();
            var _json = JsonSerializer.Serialize(_existingSettings);

            return JsonSerializer.Deserialize<Settings>(_json);
        }

        public async Task<Settings> GetSettings()
        {
            // Once cached, the file is never read again; later changes arrive only through
            // SetSettings.
            if (_settings == null)
            {
                if (File.Exists(_path))
                {
                    try
                    {
                        var _content = await File.ReadAllTextAsync(_path);
                        var _decrypt = Encryption.DecryptStringAES(_content, "YOUR_SETTINGS_ENCRYPTION_KEY");

                        _settings = JsonSerializer.Deserialize<Settings>(_decrypt);
                    }
                    catch (Exception ex)
                    {
                        // A bad file is not overwritten here; defaults stay cached until
                        // SetSettings saves.
                        Console.WriteLine(ex.Message);
                        _settings = new Settings();
                    }
                }
                else
                    _settings = new Settings();
            }

            return _settings;
        }

        public async Task SetSettings(Settings settings)
        {
            try
            {
                // This reads the cached settings, so GetSettings must have loaded them before
                // SetSettings is called.
                int _oldInterval = _settings.IntervalMinutes;

                if (settings == null)
                    throw new ArgumentNullException(nameof(settings));

                var _content = JsonSerializer.Serialize(settings);
                var _encrypted = Encryption.EncryptStringAES(_content, "YOUR_SETTINGS_ENCRYPTION_KEY");

                // The file is written before the cache and the trigger change, so a failed write
                // leaves both as they were. Errors are logged and rethrown.
                await File.WriteAllTextAsync(_path, _encrypted);
                _settings = settings;
                await RescheduleJobs(settings);

                _logger.LogInformation("Settings saved");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
                throw;
            }
        }

        private async Task RescheduleJobs(Settings settings)
        {
            IScheduler _scheduler = await _schedulerFactory.GetScheduler();

            // The replacement trigger keeps the same key, fires at once, and then repeats every
            // IntervalMinutes forever. RescheduleJob swaps it in for the existing trigger with
            // that key.
            ITrigger _jobTrigger = TriggerBuilder.Create()
                .WithIdentity("SigningJobTrigger")
                .StartNow()
                .WithSimpleSchedule(x =>
                {
                    x.WithIntervalInMinutes(settings.IntervalMinutes)
                        .RepeatForever();
                })
                .Build();

            await _scheduler.RescheduleJob(new TriggerKey("SigningJobTrigger"), _jobTrigger);
        }
    }
}
