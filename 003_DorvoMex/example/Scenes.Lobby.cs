using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace DorvoMex.Example
{
    // The lobby scene (2), named as its served bundle so the launcher loads it (`lobby.3 1`): the loading
    // view with its bar, the waiting list, the match title and map, the start button and the notice
    // "BulletIn"; the game server and notice API on loopback. A probe prints the waiting riders listed.
    public static partial class Scenes
    {
        static partial void RegisterLobby()
        {
            UnityHost.RegisterScene(2, "lobby-v2", Lobby);
        }

        public static void Lobby()
        {
            var canvas = Add<RectTransform>("Canvas");
            var ready = canvas.gameObject.AddComponent<ReadyScene>();
            ready.serverIP = "127.0.0.1";
            ready.noticeServer = Web + "bikegame/";
            ready.loading = Add<Animator>("Loading", canvas).transform;
            ready.loadingBar = Add<ProgressBar.ProgressRadialBehaviour>("LoadingBar", ready.loading).transform;
            var list = Add<PlayerListController>("PlayerList", canvas);
            list.itemPrefab = UnityHost.Prefab(() => Add<Text>("Name", Add<RectTransform>("PlayerItem")).transform.parent.gameObject).transform;
            ready.playerListPanel = (RectTransform)list.transform;
            ready.matchTitleObj = (RectTransform)Add<Text>("MatchTitle", canvas).transform;
            ready.mapObj = (RectTransform)Add<Image>("Map", canvas).transform;
            var begin = Add<Button>("MatchBegin", canvas);
            begin.onClick.AddListener(ready.startGame);
            ready.matchBeginObj = (RectTransform)begin.transform;
            Add<Text>("BulletIn", canvas);
            Show(() => "waiting " + string.Join(", ", list.GetComponentsInChildren<Text>().Select(t => t.text)));
        }
    }
}
