/*
 * Defines the settings the pages edit and the job reads: a run interval no shorter than
 * SigningJob.MinInterval, a batch size of at least one, and each card's backend login and card
 * login data.
 */
using InvoiceSigner.Services;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace InvoiceSigner.Data
{
    public class Settings
    {
        /// <summary>
        /// The default equals the lower bound, so a fresh Settings passes this check.
        /// </summary>
        [Range(SigningJob.MinInterval, int.MaxValue)]
        public int IntervalMinutes { get; set; } = SigningJob.MinInterval;

        [Range(1, int.MaxValue)]
        public int BatchSize { get; set; } = 100;

        public bool LogDetails { get; set; }
        public List<CardSetting> CardSettings { get; set; } = new List<CardSetting>();
    }

    public class CardSetting
    {
        public SystemType SystemType { get; set; }
        public string SystemUrl { get; set; }
        public string SystemUserName { get; set; }
        public string SystemPassword { get; set; }
        public string CardName { get; set; }
        public string CardPassword { get; set; }
        public string CertificateSubjectCN { get; set; }
    }

    public enum SystemType
    {
        Erp,
        Einvoice
    }
}
