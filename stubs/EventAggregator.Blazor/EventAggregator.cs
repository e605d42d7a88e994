// Stand-in for the NuGet package EventAggregator.Blazor, which is not served here: subscribers register
// themselves, and a published message goes to each current subscriber that implements IHandle of its type.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace EventAggregator.Blazor
{
    public interface IHandle<TMessage>
    {
        Task HandleAsync(TMessage message);
    }

    public interface IEventAggregator
    {
        void Subscribe(object subscriber);
        void Unsubscribe(object subscriber);
        Task PublishAsync(object message);
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly List<object> _subscribers = new List<object>();

        public void Subscribe(object subscriber)
        {
            lock (_subscribers)
                _subscribers.Add(subscriber);
        }

        public void Unsubscribe(object subscriber)
        {
            lock (_subscribers)
                _subscribers.Remove(subscriber);
        }

        public async Task PublishAsync(object message)
        {
            var _handlerType = typeof(IHandle<>).MakeGenericType(message.GetType());
            List<object> _handlers;
            lock (_subscribers)
                _handlers = _subscribers.Where(_handlerType.IsInstanceOfType).ToList();

            foreach (var _handler in _handlers)
                await (Task)_handlerType.GetMethod("HandleAsync").Invoke(_handler, new[] { message });
        }
    }
}
