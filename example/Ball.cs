using Neon.Core.GameEngine;
using Neon.Core.IO;
using Neon.Core.Server;
using Neon.Core.Utils;

namespace Neon.Example
{
    /// <summary>
    /// The networked state of a <see cref="Ball"/>: its position along one axis.
    /// </summary>
    public sealed class BallState : ISerializable, IPoolable
    {
        public float X;

        public void Serialize(IDataWriter writer) { writer.WriteSingle(X); }
        public void Deserialize(DataReader reader) { X = reader.ReadSingle(); }
        public void DeltaSerialize(ISerializable prev, IDataWriter writer) { Serialize(writer); }
        public void DeltaDeserialize(ISerializable prev, DataReader reader) { Deserialize(reader); }
        public ISerializable Clone() { return new BallState { X = X }; }
        public void Reset() { X = 0; }
        public void Dispose() { }
    }

    /// <summary>
    /// A networked entity that rolls along X; the server moves it and clients receive its position by snapshot.
    /// </summary>
    public sealed class Ball : GameEntity<Ball, BallState>
    {
        public float X;

        public override StateType GetEntityState<StateType>(IServerClient targetClient, bool isInitialState)
        {
            StateType state = base.GetEntityState<StateType>(targetClient, isInitialState);
            state.X = X;
            return state;
        }

        public override void SetEntityState(BallState state, double timestamp)
        {
            X = state.X;
        }
    }

    /// <summary>
    /// A room holding one ball, which it spawns at X = 1 and rolls one unit per second.
    /// </summary>
    public sealed class BallRoom : ServerRoomBase
    {
        public Ball Ball { get; private set; }

        public override void OnRoomStarted()
        {
            Ball = Server.EntityTable.Instantiate<Ball>(0);
            Ball.X = 1f;
            Spawn(Ball);
        }

        public override void OnTick(float dt)
        {
            Ball.X += dt;
        }
    }
}
