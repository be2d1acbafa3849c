using System;
using System.Collections.Generic;
using JalvaRo.Model;

namespace JalvaRo.Storage
{
    /// <summary>
    /// A queue of actions, oldest first.
    /// </summary>
    internal interface IActionsStore : IDisposable
    {
        int Count { get; }

        /// <summary>
        /// Adds the action; past the limit the oldest action is dropped.
        /// </summary>
        void Add(BaseAction action);

        /// <summary>
        /// The oldest n actions, or all of them when there are fewer.
        /// </summary>
        List<BaseAction> Peek(int n);

        /// <summary>
        /// Removes the oldest n actions.
        /// </summary>
        void Remove(int n);
    }

    /// <summary>
    /// Encrypts the actions of the durable queue; handed in through Config.DurableQueueEncryption.
    /// </summary>
    public interface IStorageEncryption
    {
        byte[] Encrypt(byte[] data);
        byte[] Decrypt(byte[] data);
    }

    internal class StorageNoEncryption : IStorageEncryption
    {
        public byte[] Encrypt(byte[] data) => data;

        public byte[] Decrypt(byte[] data) => data;
    }
}
