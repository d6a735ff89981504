using UnityEngine;

namespace DorvoMex.Example
{
    // The lobby scene (2).
    public static partial class Scenes
    {
        static partial void RegisterLobby()
        {
            UnityHost.RegisterScene(2, "lobby", Lobby);
        }

        public static void Lobby()
        {
        }
    }
}
