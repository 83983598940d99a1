using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.SocketServer.Resp.Cluster
{
    /// <summary>
    /// The credentials this node can offer when it logs in to another node to forward a command.
    ///
    /// There are two sources: <see cref="RespAuth.PeerCredential"/>, the explicit password used as the
    /// default user, and the most recent user credential remembered from a client connection.
    /// A credential a peer refuses is forgotten, so the next forward does not offer it again.
    /// </summary>
    internal static class RespPeerCredentials
    {
        /// <summary>One credential that has been seen to open a node's door at least once.</summary>
        internal sealed class Credential
        {
            public readonly string User;
            public readonly string Password;

            public Credential(string user, string password)
            {
                User = user;
                Password = password;
            }

            /// <summary>
            /// What to call this in a log line. It has to distinguish the two sources: a refusal of
            /// the node's password has a different cause and a different remedy from a refusal of a
            /// client's.
            /// </summary>
            public string Describe()
            {
                // Only node credentials are built with a null User, which is how Describe tells
                // the two sources apart.
                return User == null ? "the node credential" : "user '" + User + "'";
            }
        }

        private static readonly object Sync = new object();

        // Only the one that last worked is kept, because each one a peer refuses costs a login
        // attempt on every new forwarding connection.
        private const int Capacity = 1;

        private static readonly List<Credential> Recent = new List<Credential>(Capacity);

        /// <summary>Remember a credential that has opened a peer's door, so the next forward does not have to rediscover it.</summary>
        public static void Remember(string user, string password)
        {
            // Blank users and passwords are not stored. Forget ignores a null user, so such an
            // entry could never be removed.
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password)) return;

            lock (Sync)
            {
                // A user appears at most once, and the newest password for it moves to the front.
                for (int i = 0; i < Recent.Count; i++)
                {
                    if (string.Equals(Recent[i].User, user, StringComparison.Ordinal))
                    {
                        Recent.RemoveAt(i);
                        break;
                    }
                }

                Recent.Insert(0, new Credential(user, password));

                // With Capacity 1, every remembered credential replaces the one before it.
                if (Recent.Count > Capacity)
                {
                    Recent.RemoveAt(Recent.Count - 1);
                }
            }
        }

        /// <summary>
        /// What a forward should try, in order. The explicit password is offered first; a connection's own
        /// credentials come after it.
        /// </summary>
        public static IList<Credential> Candidates()
        {
            List<Credential> candidates = new List<Credential>(2);

            string explicitPassword = RespAuth.PeerCredential;
            if (explicitPassword != null)
            {
                // A Credential with no user is the node password, which logs in through the
                // single-argument AUTH form.
                candidates.Add(new Credential(null, explicitPassword));
            }

            lock (Sync)
            {
                // A snapshot is copied under the lock, so callers can iterate it while other
                // threads remember or forget credentials.
                candidates.AddRange(Recent);
            }

            return candidates;
        }

        /// <summary>Forget a credential that a peer has been seen to refuse, so the next forward does not rediscover it.</summary>
        public static void Forget(Credential credential)
        {
            // The node password never sits in Recent, so there is nothing to forget for it.
            if (credential == null || credential.User == null) return;

            lock (Sync)
            {
                for (int i = 0; i < Recent.Count; i++)
                {
                    // An entry also matches by value, in case the same user and password were
                    // remembered again as a new object.
                    if (ReferenceEquals(Recent[i], credential)
                        || (string.Equals(Recent[i].User, credential.User, StringComparison.Ordinal)
                            && string.Equals(Recent[i].Password, credential.Password, StringComparison.Ordinal)))
                    {
                        Recent.RemoveAt(i);
                        return;
                    }
                }
            }
        }
    }
}
