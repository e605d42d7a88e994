/*
 * Quartz job that handles each configured card in turn. For each card it logs into the card's
 * backend system, fetches invoice canonicals, signs them with the card's certificate, and posts
 * the signatures back in batches. Each progress or error line goes to the logger and, as a
 * UiMessage, to the event aggregator, so a UI can follow the run. Failures are contained per
 * invoice, per batch and per card, so one bad invoice or card does not stop the rest.
 * DisallowConcurrentExecution stops Quartz from starting the job again while a run is still going.
 */
using InvoiceSigner.Data;
using Microsoft.Extensions.Logging;
using Quartz;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using IEventAggregator = EventAggregator.Blazor.IEventAggregator;

namespace InvoiceSigner.Services
{
    [DisallowConcurrentExecution]
    public class SigningJob : IJob
    {
        public const int MinInterval = 10;
        private readonly CardService _cardService;
        private readonly IEventAggregator _eventAggregator;
        private readonly ExternalHttpClient _externalHttpClient;
        private readonly ILogger<SigningJob> _logger;
        private readonly SettingService _settingService;
        private List<string> _errors = new List<string>();

        public SigningJob(ILogger<SigningJob> logger, SettingService settingService, ExternalHttpClient externalHttpClient, CardService cardService, IEventAggregator eventAggregator)
        {
            _logger = logger;
            _settingService = settingService;
            _externalHttpClient = externalHttpClient;
            _cardService = cardService;
            _eventAggregator = eventAggregator;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                await LogInfo($"Starting {DateTimeOffset.Now}");
                var _settings = await _settingService.GetSettings();

                foreach (var _card in _settings.CardSettings)
                {
                    try
                    {
                        // All six fields must be non-empty before the card or the network is
                        // touched; otherwise this card is skipped with an error.
                        if (_card.SystemUrl.IsEmpty() || _card.SystemUserName.IsEmpty() || _card.SystemPassword.IsEmpty() ||
                            _card.CardName.IsEmpty() || _card.CardPassword.IsEmpty() || _card.CertificateSubjectCN.IsEmpty())
                            throw new Exception("Card settings not compeleted " + _card.CardName);

                        await LogInfo("Start " + _card.CertificateSubjectCN);
                        // The certificate is looked up once per card and reused for every invoice
                        // of that card.
                        var _certificate = _cardService.ConnectGetCertificate(_card.CardName, _card.CardPassword, _card.CertificateSubjectCN);
                        // Erp gets the ERP client; any other SystemType gets the e-invoice client.
                        IBackendClient _client = _card.SystemType == SystemType.Erp ? new ErpClient(_card.SystemUrl, _externalHttpClient) : new EinvoiceClient(_card.SystemUrl, _externalHttpClient);

                        var _canonicals = new List<InvoiceCanonical>();
                        await LogInfo("Login to " + _card.SystemUrl.TrimEnd('/'));
                        // The token from Login authorizes both the fetch and every post for this
                        // card.
                        string _token = await _client.Login(_card.SystemUserName, _card.SystemPassword);

                        await LogInfo("Get data");
                        _canonicals = await _client.GetCanonicals(_token);
                        await LogInfo($"Got {_canonicals.Count} records");

                        // Drains the list in batches of BatchSize; e.g. 250 canonicals with
                        // BatchSize 100 post 100, then 100, then 50. BatchSize must be at least 1
                        // for the list to shrink.
                        while (_canonicals.Count > 0)
                        {
                            var _toSign = _canonicals.Take(_settings.BatchSize).ToList();
                            var _signatures = new List<InvoiceSignature>();
                            foreach (var _canonical in _toSign)
                            {
                                // Each canonical leaves the list before it is signed, so an
                                // invoice that fails to sign is dropped, not retried in a later
                                // batch.
                                _canonicals.Remove(_canonical);

                                try
                                {
                                    // LogDetails adds each invoice's id and full canonical text to
                                    // the log and the UI.
                                    if (_settings.LogDetails)
                                    {
                                        await LogInfo(_canonical.Id.ToString());
                                        await LogInfo(_canonical.Canonical);
                                    }
                                    // An invoice whose signing throws is logged and left out of
                                    // this batch's signatures.
                                    var _signature = _cardService.Sign(_canonical.Canonical, _certificate);
                                    _signatures.Add(new InvoiceSignature
                                    {
                                        Id = _canonical.Id.ToString(CultureInfo.InvariantCulture),
                                        Canonical = _canonical.Canonical,
                                        Signature = _signature,
                                        Type = _canonical.Type
                                    });
                                }
                                catch (Exception ex)
                                {
                                    await LogError($"Cant sign invoice with Id={_canonical.Id}, canonicals={_canonical.Canonical} error={ex.Message}");
                                }
                            }

                            // The batch is posted even if every signature failed, in which case
                            // the list is empty. A failed post is logged with the batch ids and
                            // not retried, and the loop moves on to the next batch.
                            try
                            {
                                await LogInfo($"Sending {_signatures.Count} records");
                                await _client.PostSignatures(_signatures, _token);
                            }
                            catch (Exception ex)
                            {
                                await LogError("Cant send invoice with Ids=" + string.Join(",", _signatures.Select(c => c.Id)) + " error=" + ex.Message);
                            }
                        }

                        await LogInfo("Finished " + _card.CertificateSubjectCN);
                    }
                    catch (Exception ex)
                    {
                        // Any failure outside the batch loop, such as incomplete settings, a card
                        // or certificate error, or a failed login, ends only this card.
                        await LogError(ex.Message);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The job waits for the publish to finish before it continues.
        /// </summary>
        private async Task LogInfo(string message)
        {
            _logger.LogInformation(message);
            await _eventAggregator.PublishAsync(new UiMessage { IsError = false, Message = message });
        }

        private async Task LogError(string error)
        {
            _errors.Add(error);
            _logger.LogError(error);
            await _eventAggregator.PublishAsync(new UiMessage { IsError = true, Message = error });
        }
    }
}
