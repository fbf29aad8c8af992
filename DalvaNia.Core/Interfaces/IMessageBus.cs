using System;

namespace DalvaNia.Core.Interfaces
{
    /// <summary>
    /// 약한 결합을 위한 간단한 pub/sub 버스.
    /// </summary>
    public interface IMessageBus
    {
        void Publish<T>(T message);
        IDisposable Subscribe<T>(Action<T> handler);
    }
}
