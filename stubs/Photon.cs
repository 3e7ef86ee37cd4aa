// Stand-in for Photon PUN: no network. The room is set by the host; every Instantiate, Destroy, RPC and
// RemoveBufferedRPCs prints one line, which is what the other players would receive.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime {
	public sealed class Player {
		public int ActorNumber;
		public bool IsLocal;
		public override string ToString() => "Player " + ActorNumber;
	}
}

namespace Photon.Pun {
	public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered }

	public sealed class PhotonView : MonoBehaviour {
		public int ViewID;
		public bool IsMine = true;
		public void RPC(string methodName, RpcTarget target, params object[] parameters) => PhotonNetwork.Send($"RPC {methodName} view {ViewID} -> {target}", parameters);
		public void RPC(string methodName, Player targetPlayer, params object[] parameters) => PhotonNetwork.Send($"RPC {methodName} view {ViewID} -> {targetPlayer}", parameters);
	}

	public static class PhotonNetwork {
		public static bool InRoom, IsMasterClient = true;
		public static Player[] PlayerList = new Player[0];
		/// <summary>The prefabs that Instantiate can make, by resource path.</summary>
		public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
		static int lastViewId = 1000;

		/// <summary>The local player hosts a room with this many others; 0 leaves it. Players already there stay.</summary>
		public static void Host(int others) {
			InRoom = others > 0;
			PlayerList = Enumerable.Range(1, InRoom ? others + 1 : 0).Select(n => PlayerList.FirstOrDefault(p => p.ActorNumber == n) ?? new Player { ActorNumber = n, IsLocal = n == 1 }).ToArray();
		}

		public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) {
			GameObject made = UnityEngine.Object.Instantiate(Prefabs[prefabName], position, rotation);
			PhotonView view = made.GetComponent<PhotonView>(); view.ViewID = ++lastViewId;
			Send($"Instantiate {prefabName} view {view.ViewID} at {position}", data);
			return made;
		}

		public static void Destroy(GameObject target) {
			Send($"Destroy {target.name} view {target.GetComponent<PhotonView>().ViewID}", null);
			UnityEngine.Object.Destroy(target);
		}

		public static void RemoveBufferedRPCs(int viewID, string methodName) => Send($"RemoveBufferedRPCs {methodName} view {viewID}", null);

		internal static void Send(string what, object[] parameters) =>
			Console.WriteLine("[Photon] " + what + (parameters == null ? "" : " (" + string.Join(", ", parameters) + ")"));
	}
}
