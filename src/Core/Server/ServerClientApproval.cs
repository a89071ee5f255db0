using Neon.Core.IO;
using NetcodeIO.NET.Utils.IO;
using System;

namespace Neon.Core.Server
{
    /// <summary>
    /// A class containing the approval state of an instance of <see cref="IServerClient"/>. Provided by <see cref="GameServer"/> when approving or denying clients
    /// </summary>
    public class ServerClientApproval
    {
        IServerClient _client;
        ClientApprovalState _approvalState;
        internal int _clientSlot;

        /// <summary>
        /// Gets the instance of <see cref="IServerClient"/> this approval is tied to
        /// </summary>
        public IServerClient Client { get { return _client; } }
        /// <summary>
        /// Gets the state of whether this client is currently approved, denied, or suspended
        /// </summary>
        public ClientApprovalState ApprovalState { get { return _approvalState; } }

        internal ServerClientApproval(IServerClient client, int slot)
        {
            _client = client;
            _approvalState = ClientApprovalState.Pending;
            _clientSlot = slot;
        }

        /// <summary>
        /// Approves this client to connect to the <see cref="GameServer"/>
        /// </summary>
        public void Approve()
        {
            if (_approvalState > ClientApprovalState.Pending) throw new InvalidOperationException($"Cannot change approval status from {_approvalState}");

            _approvalState = ClientApprovalState.Approved;
        }

        /// <summary>
        /// Denies access to this client to connect to the <see cref="GameServer"/>
        /// </summary>
        public void Deny()
        {
            if (_approvalState > ClientApprovalState.Pending) throw new InvalidOperationException($"Cannot change approval status from {_approvalState}");

            _approvalState = ClientApprovalState.Denied;
        }

        /// <summary>
        /// Sets the client approval to suspended, meaning this client has not yet been approved, but also has not been denied.
        /// The server must schedule a call to approve or deny for any client that's had its connection approval suspended, and do so within the
        /// timeout frame.
        /// </summary>
        public void Suspend()
        {
            if (_approvalState > ClientApprovalState.Pending) throw new InvalidOperationException($"Cannot change approval status from {_approvalState}");

            _approvalState = ClientApprovalState.Suspended;
        }

        /// <summary>
        /// Creates and returns an instance of <see cref="DataReader"/> wrapping the user data of the client this instance is tied to. Must be disposed.
        /// </summary>
        /// <returns></returns>
        public DataReader GetUserDataReader()
        {
            return DataReader.Get(_client.UserData, _client.UserData.Length);
        }

        public ByteArrayReaderWriter GetUserDataSimpleReader()
        {
            return ByteArrayReaderWriter.Get(_client.UserData);
        }
    }
}
