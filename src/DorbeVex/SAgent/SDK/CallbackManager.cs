/*
 * Keeps a registry of SDK client callback channels, keyed by SDK token and login, and pushes
 * notifications to them. A ReaderWriterLockSlim guards the list: sending holds the read lock,
 * while add and remove hold the write lock. A callback that throws while sending is removed after
 * the read lock is released. CallbackHolder equality ignores the channel, so one token and login
 * pair has at most one entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using JetBrains.Annotations;
using SOS.Common.Helpers;
using SOS.SDK.Contracts;
using SOS.SDK.Contracts.DataContracts;
using SOS.SharedContext.Logging;

namespace DorbeVex.SAgent.SDK
{
    /// <summary>
    /// Holder identity is Token plus Login only. Equals needs the exact same runtime type, and
    /// GetHashCode throws if either string is null.
    /// </summary>
    public class CallbackHolder
    {
        private string _token;
        private string _login;
        private INorvolorSdkCallback _callback;

        public string Token
        {
            get { return _token; }
            set { _token = value; }
        }

        public string Login
        {
            get { return _login; }
            set { _login = value; }
        }

        public INorvolorSdkCallback Callback
        {
            get { return _callback; }
            set { _callback = value; }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null,
                obj))
            {
                return false;
            }

            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((CallbackHolder) obj);
        }

        protected bool Equals(CallbackHolder other)
        {
            return string.Equals(Token,
                       other.Token) &&
                   string.Equals(Login,
                       other.Login);
        }

        public override int GetHashCode()
        {
            return (Token.GetHashCode() * 397) ^
                   (Login.GetHashCode());
        }

        public static bool operator ==(CallbackHolder left,
            CallbackHolder right)
        {
            // The static object.Equals handles nulls first, then calls the overridden Equals.
            return Equals(left,
                right);
        }

        public static bool operator !=(CallbackHolder left,
            CallbackHolder right)
        {
            return !Equals(left,
                right);
        }
    }

    public class CallbackManager : Logged
    {
        private readonly SdkAuthProvider _sdkAuthProvider;

        private readonly List<CallbackHolder> _holderList =
            new List<CallbackHolder>();

        private readonly ReaderWriterLockSlim _readerWriterLockSlim
            = new ReaderWriterLockSlim();

        public CallbackManager(SdkAuthProvider sdkAuthProvider)
        {
            _sdkAuthProvider = sdkAuthProvider;
        }

        public void SendCallbacks(Action<INorvolorSdkCallback> callbackAction,
            IdentityContract identity)
        {
            SendCallbacks(callbackAction,
                identity,
                null);
        }

        public void SendCallbacks(Action<INorvolorSdkCallback> callbackAction,
            string forAccount)
        {
            SendCallbacks(callbackAction,
                null,
                forAccount);
        }

        /// <summary>
        /// A null identity matches any token, and a null or empty account matches any login. The
        /// lazy Where query is only enumerated once the read lock is held. Each callback runs
        /// synchronously under that lock, so a slow client delays adds and removes.
        /// </summary>
        private void SendCallbacks(Action<INorvolorSdkCallback> callbackAction,
            IdentityContract identity,
            string forAccount)
        {
            var authorizedCallbacks =
                _holderList.Where(e => (identity == null ||
                                        e.Token == identity.SdkToken) && (forAccount.IsNullOrEmpty() ||
                                                                          e.Login == forAccount));

            var requiredRemove = new List<CallbackHolder>();

            try
            {
                _readerWriterLockSlim.EnterReadLock();

                foreach (
                    var callback in
                        authorizedCallbacks)
                {
                    try
                    {
                        callbackAction(callback.Callback);
                    }
                    catch (Exception e)
                    {
                        // Removal waits until after the loop, because entering the write lock
                        // while this thread holds the read lock throws LockRecursionException
                        // under the default no-recursion policy.
                        requiredRemove.Add(callback);
                        Log.Error(e,
                            "Error while sending callback");
                    }
                }
            }
            finally
            {
                _readerWriterLockSlim.ExitReadLock();
            }

            foreach (var holder in requiredRemove)
            {
                ExecuteInWriteLock(() => _holderList.Remove(holder));
            }
        }

        private void ExecuteInWriteLock([InstantHandle]Action action)
        {
            try
            {
                _readerWriterLockSlim.EnterWriteLock();
                action();
            }
            finally
            {
                _readerWriterLockSlim.ExitWriteLock();
            }
        }

        /// <summary>
        /// A holder whose token and login are already registered is ignored, so the first channel
        /// stays in place and the new one is never called.
        /// </summary>
        public void AddCallback(CallbackHolder callback)
        {
            ExecuteInWriteLock(() =>
            {
                if (!_holderList.Contains(callback))
                {
                    _holderList.Add(callback);
                }
            });
        }

        /// <summary>
        /// Must run inside a WCF operation, because it reads OperationContext.Current. Since
        /// equality ignores the channel, this removes the entry for the caller's token and login,
        /// whichever channel it holds.
        /// </summary>
        public void RemoveCurrentCallback(IdentityContract identity)
        {
            var callbackChannel =
                OperationContext.Current.GetCallbackChannel<INorvolorSdkCallback>();

            var remove = new CallbackHolder
            {
                Callback =
                    callbackChannel,
                Login =
                    _sdkAuthProvider.GetAccount(identity).Login,
                Token = identity.SdkToken
            };

            ExecuteInWriteLock(() => _holderList.Remove(remove));
        }
    }
}
