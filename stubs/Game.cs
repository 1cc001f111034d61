/*
 * Stand-in for the game's own classes that the plug-in reads: characters with their death flag and
 * body-part rigs, the networked tick (Bugfix) with its attachment map, and the GUI manager's input state.
 */
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;

public enum BodypartType { Hip, Leg_R }
public class CharacterData { public bool dead; }

public class Character : MonoBehaviourPun
{
    public static List<Character> AllCharacters = new List<Character>();
    public static Character localCharacter;
    public CharacterData data = new CharacterData();
    void Awake() => AllCharacters.Add(this);
    void OnDestroy() { AllCharacters.Remove(this); if (ReferenceEquals(localCharacter, this)) localCharacter = null; }
    // A body part's rig is the child Rigidbody named after it; a character still loading has none.
    Rigidbody GetBodypartRig(BodypartType part) { foreach (var rig in GetComponentsInChildren<Rigidbody>()) if (rig.name == part.ToString()) return rig; return null; }
}

public class Bugfix : MonoBehaviourPun
{
    public static Dictionary<Bugfix, Character> AllAttachedBugs = new Dictionary<Bugfix, Character>();
    public void AttachBug(int targetID) => photonView.RPC("RPCA_AttachBug", RpcTarget.AllViaServer, targetID);
    // Delivered to every client: this bug now sits on the character of that view.
    void RPCA_AttachBug(int targetID) { var view = PhotonView.Find(targetID); var target = view == null ? null : view.GetComponent<Character>(); if (target != null) AllAttachedBugs[this] = target; }
    void OnDestroy() => AllAttachedBugs.Remove(this);
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public static bool InPauseMenu;
    public bool windowBlockingInput, windowShowingCursor;
    public TMP_Text interactPromptText;
    // A new scene's GUI starts unpaused.
    void Awake() { instance = this; InPauseMenu = false; }
}
