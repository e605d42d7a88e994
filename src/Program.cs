/*
 * Builds the Blazor Server host, registers the settings, HTTP, card and event services as
 * singletons, and schedules the signing job before the app starts serving. The trigger's interval
 * comes from the saved settings, read once here. Other code finds and fires the job and trigger by
 * the identities SigningJob and SigningJobTrigger.
 */
using InvoiceSigner.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quartz;
using System.Threading.Tasks;
using IEventAggregator = EventAggregator.Blazor.IEventAggregator;

namespace InvoiceSigner
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.WebHost.UseStaticWebAssets();

            builder.Services.AddRazorPages();
            builder.Services.AddServerSideBlazor();
            builder.Services.AddSingleton<SettingService>();
            builder.Services.AddSingleton<ExternalHttpClient>();
            builder.Services.AddSingleton<CardService>();
            // One aggregator for the job and every page: Quartz runs each job in a scope of its own.
            builder.Services.AddSingleton<IEventAggregator, EventAggregator.Blazor.EventAggregator>();
            builder.Services.AddQuartz();
            builder.Services.AddQuartzHostedService();

            var app = builder.Build();
            // Outside Development, unhandled exceptions render the /Error page.
            if (!app.Environment.IsDevelopment())
                app.UseExceptionHandler("/Error");

            app.UseStaticFiles();
            app.UseRouting();
            app.MapRazorPages();
            app.MapBlazorHub();
            app.MapFallbackToPage("/_Host");

            // Settings must be loaded before scheduling because their interval feeds the trigger;
            // the Quartz hosted service starts the scheduler when RunAsync starts the host.
            var _settings = await app.Services.GetRequiredService<SettingService>().GetSettings();
            var _scheduler = await app.Services.GetRequiredService<ISchedulerFactory>().GetScheduler();
            await _scheduler.ScheduleJob(
                JobBuilder.Create<SigningJob>().WithIdentity("SigningJob").Build(),
                TriggerBuilder.Create()
                    .WithIdentity("SigningJobTrigger")
                    .StartNow()
                    .WithSimpleSchedule(x => x.WithIntervalInMinutes(_settings.IntervalMinutes).RepeatForever())
                    .Build());

            await app.RunAsync();
        }
    }
}
