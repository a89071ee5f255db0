/*
 * Disposable state contract: full serialization, delta serialization against a previous state, and
 * Clone.
 */
using System;

namespace Neon.Core.IO
{
    public interface ISerializable : IDisposable
    {
        void Serialize(IDataWriter writer);
        void Deserialize(DataReader reader);
        void DeltaSerialize(ISerializable prev, IDataWriter writer);
        void DeltaDeserialize(ISerializable prev, DataReader reader);
        ISerializable Clone();
    }
}
