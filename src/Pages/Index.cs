/*
 * Root page that starts a scheduled signing job on demand and shows the messages it reports.
 * Clicking the button clears the log and triggers the Quartz job by key. The job's messages arrive
 * through the event aggregator, and each one is pushed onto the front of the shared _logs list,
 * which a virtualized list renders. The page subscribes once at initialization and unsubscribes on
 * disposal.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EventAggregator.Blazor;
using InvoiceSigner.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Quartz;

namespace InvoiceSigner.Pages
{
    [Route("/")]
    public class Index : ComponentBase, IHandle<UiMessage>, IDisposable
    {
        [Inject] private ISchedulerFactory SchedulerFactory { get; set; }
        [Inject] private IEventAggregator _eventAggregator { get; set; }

        /// <summary>
        /// Holds messages newest-first; the page mutates this single list instance and the
        /// Virtualize component reads it.
        /// </summary>
        private List<UiMessage> _logs = new List<UiMessage>();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            {
                title.AddContent(2, "DalbeTra Invoice Signer");
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n");

            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "type", "button");
            builder.AddAttribute(6, "class", "btn btn-warning");
            // Because the callback is bound to this component, Blazor re-renders after
            // TriggerJob's task completes.
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TriggerJob));
            builder.AddContent(8, "Check now");
            builder.CloseElement();
            builder.AddMarkupContent(9, "\r\n\r\n");

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "list-group");
            builder.OpenComponent<Virtualize<UiMessage>>(12);
            // Virtualize renders only the rows in view, so a long log stays cheap to display.
            builder.AddAttribute(13, "Items", _logs);
            builder.AddAttribute(14, "ChildContent", (RenderFragment<UiMessage>)(message => item =>
            {
                item.OpenElement(15, "span");
                // Error messages get the danger style; others get an empty suffix and render as
                // plain items.
                item.AddAttribute(16, "class", "list-group-item list-group-item-action " + (message.IsError ? "list-group-item-danger" : ""));
                item.AddContent(17, message.Message);
                item.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            // Registers HandleAsync to receive UiMessage events for as long as the page lives.
            _eventAggregator.Subscribe(this);
            base.OnInitialized();
        }

        public Task HandleAsync(UiMessage message)
        {
            // Newest message goes to index 0 so the list shows the latest entry at the top.
            // The job calls this on its own thread, so the entry is added and shown on the renderer's.
            return InvokeAsync(() =>
            {
                _logs.Insert(0, message);
                StateHasChanged();
            });
        }

        public void Dispose()
        {
            // Pairs with Subscribe so a closed page stops receiving job messages.
            _eventAggregator.Unsubscribe(this);
        }

        private async Task TriggerJob()
        {
            var scheduler = await SchedulerFactory.GetScheduler();
            try
            {
                // Clearing first makes the list show only this run's messages.
                _logs.Clear();
                await scheduler.TriggerJob(new JobKey("SigningJob"));
            }
            catch (Exception ex)
            {
                // A failed trigger is shown as an error entry at the top, and the callback's
                // automatic re-render displays it.
                _logs.Insert(0, new UiMessage()
                {
                    IsError = true,
                    Message = ex.Message
                });
            }
        }
    }
}
