/*
 * Holds shared constants, the default relay server address and the version string, plus a
 * three-state enum.
 */
using System;

namespace Zentatra
{
    /// <summary>Paramètres communs QS/Agent.</summary>
    internal static class Config
    {
        public const string Serveur = "wss://relay.example/ws";
        public const string Version = "2.0.0";
    }

    internal enum EtatQS { Connexion, Pret, Session }
}
