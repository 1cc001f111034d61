/*
 * Adds an overlay that lets the user choose a living player and attach one networked tick to them.
 * Each frame the plugin's Update first lets TickSpawnService poll its pending placements. It then
 * watches the Photon room and toggles the picker with N. While the picker is open it rebuilds and
 * sorts eligible characters, moves the selection by Photon view ID and, on Enter, passes the
 * target to TickSpawnService.Request. TickPanel lazily builds the canvas and a timed notice line.
 * HuntKeyboardCompatibility reads the static KeyboardReserved flag to suppress the other add-on's
 * Update while this plugin owns the keyboard.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TickSpawner;

/// <summary>
/// Everything is found by reflection, so when the other add-on's type or its Update method is
/// absent, Install returns without patching.
/// </summary>
internal static class HuntKeyboardCompatibility
{
    /// <summary>
    /// cancel and picker can each be null on their own; Prefix checks both before use.
    /// </summary>
    private static HarmonyLib.Harmony harmony; private static System.Reflection.MethodInfo cancel; private static System.Reflection.FieldInfo picker;
    internal static void Install(ManualLogSource log)
    {
        try
        {
            var type=HarmonyLib.AccessTools.TypeByName("HuntMod.Runtime.NativeCardInput"); if(type==null)return;
            var update=HarmonyLib.AccessTools.Method(type,"Update"); if(update==null)return;
            cancel=HarmonyLib.AccessTools.Method(type,"CancelHold"); picker=HarmonyLib.AccessTools.Field(type,"picker");
            // Remove calls UnpatchSelf on this instance, which undoes only patches made under this
            // ID.
            harmony=new HarmonyLib.Harmony("local.peak.tickspawner.keyboard");
            harmony.Patch(update,prefix:new HarmonyLib.HarmonyMethod(typeof(HuntKeyboardCompatibility),nameof(Prefix)));
            log.LogInfo("[tick-spawner] Hunt optional keyboard compatibility active; no files modified.");
        }catch(Exception exception){log.LogWarning("[tick-spawner] optional Hunt keyboard compatibility unavailable: "+exception.Message);}
    }
    /// <summary>
    /// Returning false skips the original Update whenever the keyboard is reserved. Before that, it
    /// cancels any hold and closes the add-on's open picker, so neither stays active while input is
    /// suppressed.
    /// </summary>
    private static bool Prefix(object __instance)
    {
        if(!TickSpawnerPlugin.KeyboardReserved)return true;
        if(cancel!=null)cancel.Invoke(__instance,null);
        object open=picker==null?null:picker.GetValue(__instance);
        // Close is looked up on the picker's runtime type at each call.
        if(open!=null){var close=HarmonyLib.AccessTools.Method(open.GetType(),"Close");if(close!=null)close.Invoke(open,null);}
        return false;
    }
    /// <summary>
    /// Clearing the field makes later calls do nothing.
    /// </summary>
    internal static void Remove(){if(harmony!=null)harmony.UnpatchSelf();harmony=null;}
}

internal sealed class TickPanel
{
    /// <summary>
    /// Eight rows are reused for every page; nextFont throttles the font search in Font.
    /// </summary>
    private const int PageSize = 8; private readonly Transform parent; private GameObject root, board; private RectTransform frame, background;
    private TextMeshProUGUI title, keys, footer, toast; private Sprite round; private Texture2D texture; private TMP_FontAsset font; private float nextFont;
    private readonly List<TextMeshProUGUI> rows = new List<TextMeshProUGUI>();
    internal TickPanel(Transform parent){this.parent=parent;}

    private TMP_FontAsset Font()
    {
        // The cached font is reused until half a second passes; after that, all loaded TMP fonts
        // are rescanned.
        if(Time.unscaledTime<nextFont&&font!=null)return font;
        nextFont=Time.unscaledTime+.5f;
        // Starting from the cached font's rank means a fresh scan replaces it only with a strictly
        // better match. A font of rank 0 never wins, so the game's prompt font is used only if
        // nothing is found.
        TMP_FontAsset found=font; int score=Rank(found);
        foreach(var value in Resources.FindObjectsOfTypeAll<TMP_FontAsset>()) if(value!=null&&Rank(value)>score){found=value;score=Rank(value);}
        if(found==null&&GUIManager.instance!=null&&GUIManager.instance.interactPromptText!=null)found=GUIManager.instance.interactPromptText.font;
        font=found; return font;
    }
    /// <summary>
    /// Rank is 3 for face family NotoSansSC with style Bold, and 2 when the normalised asset name
    /// matches. For example, "NotoSansSC-Bold SDF" becomes "notosansscboldsdf" and gets 2.
    /// Otherwise it is 0.
    /// </summary>
    private static int Rank(TMP_FontAsset value)
    {
        if(value==null)return 0; string name=value.name.Replace(" ","").Replace("-","").ToLowerInvariant();
        if((value.faceInfo.familyName??"").Replace(" ","").ToLowerInvariant()=="notosanssc"&&(value.faceInfo.styleName??"").ToLowerInvariant()=="bold")return 3;
        return name=="notosansscboldsdf"?2:0;
    }
    private bool Ensure()
    {
        // Nothing is built until a font exists. After the first build, root is non-null and Ensure
        // returns at once.
        if(Font()==null)return false; if(root!=null)return true;
        root=new GameObject("TickSpawner_UI",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler)); root.transform.SetParent(this.parent,false);
        var canvas=root.GetComponent<Canvas>(); canvas.renderMode=RenderMode.ScreenSpaceOverlay; canvas.sortingOrder=30100;
        var scaler=root.GetComponent<CanvasScaler>(); scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution=new Vector2(1920,1080); scaler.matchWidthOrHeight=.5f;
        // The white rounded frame is 10 px larger than the green background, so it shows as a 5 px
        // border.
        board=new GameObject("Picker",typeof(RectTransform)); board.transform.SetParent(root.transform,false); frame=Rect(board.transform,"Frame",Vector2.zero,new Vector2(620,300),true);
        var image=frame.gameObject.AddComponent<Image>(); image.sprite=Round(); image.type=Image.Type.Sliced; image.color=Color.white; image.raycastTarget=false;
        background=Rect(board.transform,"Green",Vector2.zero,new Vector2(610,290),true); var green=background.gameObject.AddComponent<Image>(); green.sprite=round; green.type=Image.Type.Sliced; green.color=new Color(0.10f,.45f,.20f,.95f); green.raycastTarget=false;
        title=Text(background,"Title",new Vector2(24,-20),new Vector2(562,34),26); title.text="蜱虫 · 选择目标";
        keys=Text(background,"Keys",new Vector2(24,-60),new Vector2(562,28),21); keys.text="↑↓ 选择    Enter 生成    N 关闭";
        // Rows start at y = -104 and are spaced 36 px apart.
        for(int i=0;i<PageSize;i++) rows.Add(Text(background,"Player_"+i,new Vector2(30,-104-i*36),new Vector2(550,32),21));
        footer=Text(background,"Footer",Vector2.zero,new Vector2(562,28),18); toast=Text(root.transform,"Notice",Vector2.zero,new Vector2(1400,52),24); toast.alignment=TextAlignmentOptions.Center; toast.rectTransform.anchorMin=toast.rectTransform.anchorMax=new Vector2(.5f,.18f); toast.rectTransform.pivot=new Vector2(.5f,.5f);
        board.SetActive(false); toast.gameObject.SetActive(false); return true;
    }
    internal void Show(List<Character> targets,int selected)
    {
        // The page is the selection rounded down to a multiple of 8. For example, selection 10
        // with 12 targets gives page 8 and 4 rows. visible stays at least 1, so an empty list
        // still shows a placeholder row.
        if(!Ensure())return; board.SetActive(true); int page=selected/PageSize*PageSize; int count=Mathf.Min(PageSize,targets.Count-page); int visible=Mathf.Max(1,count);
        // Height grows by 36 per row. With 3 rows the background is 260 high and the frame 270.
        float height=152+visible*36; frame.sizeDelta=new Vector2(620,height+10); background.sizeDelta=new Vector2(610,height);
        for(int i=0;i<rows.Count;i++)
        {
            bool show=i<visible; rows[i].gameObject.SetActive(show); if(!show)continue;
            int index=page+i; bool chosen=targets.Count>0&&index==selected; rows[i].text=targets.Count==0?"暂无已加载的存活角色":(chosen?"▶  ":"     ")+TickSpawnService.Name(targets[index])+(targets[index]==Character.localCharacter?"（自己）":"")+"    蜱虫 "+TickSpawnService.Count(targets[index])+"只";
            rows[i].color=chosen?Color.white:new Color(1,1,1,.6f); ApplyFont(rows[i]);
        }
        // The footer sits just under the last visible row and shows a 1-based position.
        footer.rectTransform.anchoredPosition=new Vector2(24,-112-visible*36); footer.text=targets.Count==0?"存活角色加载后会自动列出":("本机每人最多1只 · "+(selected+1)+" / "+targets.Count);
        ApplyFont(title); ApplyFont(keys); ApplyFont(footer);
    }
    internal void Hide(){if(board!=null)board.SetActive(false);}
    /// <summary>
    /// Hiding never builds the UI; showing a notice builds it if needed.
    /// </summary>
    internal void ShowNotice(string text,bool visible){if(!visible){if(toast!=null)toast.gameObject.SetActive(false);return;}if(!Ensure())return;toast.text=text;ApplyFont(toast);toast.gameObject.SetActive(true);}
    /// <summary>
    /// The font and material are reassigned only when they differ, so a label's material is not
    /// reset every frame.
    /// </summary>
    private void ApplyFont(TMP_Text label){if(font==null)return;if(label.font!=font||label.fontSharedMaterial==null||label.fontSharedMaterial.mainTexture!=font.material.mainTexture){label.font=font;label.fontSharedMaterial=font.material;}label.fontStyle=FontStyles.Normal;label.fontWeight=FontWeight.Regular;}
    private TextMeshProUGUI Text(Transform ancestor,string name,Vector2 position,Vector2 size,int points)
    {var output=Rect(ancestor,name,position,size,false).gameObject.AddComponent<TextMeshProUGUI>();ApplyFont(output);output.fontSize=points;output.richText=false;output.raycastTarget=false;output.textWrappingMode=TextWrappingModes.NoWrap;output.overflowMode=TextOverflowModes.Ellipsis;output.color=Color.white;output.alignment=TextAlignmentOptions.Left;return output;}
    private static RectTransform Rect(Transform ancestor,string name,Vector2 position,Vector2 size,bool centered){var output=new GameObject(name,typeof(RectTransform)).GetComponent<RectTransform>();output.SetParent(ancestor,false);output.anchorMin=output.anchorMax=output.pivot=centered?new Vector2(.5f,.5f):new Vector2(0,1);output.anchoredPosition=position;output.sizeDelta=size;return output;}
    /// <summary>
    /// Draws a 64x64 white alpha mask: a 24x24 solid core with corners of radius 20 and a
    /// half-pixel soft edge. At (0,32) the distance is 19.5, giving full alpha; at (0,0) it is
    /// about 27.6, giving zero. The 20 px slice border keeps those corners unstretched.
    /// </summary>
    private Sprite Round(){ if(round!=null)return round; texture=new Texture2D(64,64,TextureFormat.RGBA32,false); texture.wrapMode=TextureWrapMode.Clamp;texture.filterMode=FilterMode.Bilinear; var pixels=new Color32[4096]; for(int y=0;y<64;y++)for(int x=0;x<64;x++){float dx=Mathf.Max(Mathf.Abs(x+.5f-32)-12,0),dy=Mathf.Max(Mathf.Abs(y+.5f-32)-12,0);pixels[y*64+x]=new Color32(255,255,255,(byte)(Mathf.Clamp01(20-Mathf.Sqrt(dx*dx+dy*dy)+.5f)*255));} texture.SetPixels32(pixels);texture.Apply(false,true);round=Sprite.Create(texture,new Rect(0,0,64,64),new Vector2(.5f,.5f),100,0,SpriteMeshType.FullRect,new Vector4(20,20,20,20));return round;}
    internal void Dispose(){if(root!=null)UnityEngine.Object.Destroy(root);if(round!=null)UnityEngine.Object.Destroy(round);if(texture!=null)UnityEngine.Object.Destroy(texture);}
}

/// <summary>
/// The soft dependency orders loading after the other add-on when it is present, without requiring
/// it.
/// </summary>
[BepInPlugin("local.peak.tickspawner","Tick Spawner","0.1.7"),BepInDependency("local.peak.huntmod",BepInDependency.DependencyFlags.SoftDependency)]
public sealed class TickSpawnerPlugin : BaseUnityPlugin
{
    internal static TickSpawnerPlugin Instance; internal bool PanelOpen;
    /// <summary>
    /// selectedView stores a Photon ViewID rather than a list index, so the selection survives
    /// reordering. room is compared by reference to detect room changes.
    /// </summary>
    private readonly List<Character> targets=new List<Character>(); private TickPanel panel; private TickSpawnService service; private int selectedView, handledFrame=-1; private object room; private string message=""; private float noticeUntil;
    /// <summary>
    /// This is true while the panel is open, and for the rest of any frame in which Tick handled a
    /// key. It is also true on an unblocked N press, which covers frames where the other add-on's
    /// Update runs before this plugin's Update.
    /// </summary>
    internal static bool KeyboardReserved{get{return Instance!=null&&Instance.isActiveAndEnabled&&(Instance.PanelOpen||Instance.handledFrame==Time.frameCount||(!BlockedInput()&&Input.GetKeyDown(KeyCode.N)));}}
    /// <summary>
    /// The service reports through Notice, so its messages appear in the overlay as well as the
    /// log.
    /// </summary>
    private void Awake(){Instance=this;panel=new TickPanel(transform);service=new TickSpawnService(Notice,value=>Logger.LogInfo("[tick-spawner] "+value));HuntKeyboardCompatibility.Install(Logger);Logger.LogInfo("Tick Spawner 0.1.7 ready. N / Up / Down / Enter. Native BugfixOnYou networking; no host requirement; one local issuance per target.");}
    /// <summary>
    /// This returns true when the GUI is missing, the game is paused, a window holds input, or a
    /// text field has focus. It keeps typing N in chat from toggling the panel.
    /// </summary>
    private static bool BlockedInput()
    {
        if(GUIManager.instance==null)return true;
        if(GUIManager.InPauseMenu)return true;
        if(GUIManager.instance!=null&&(GUIManager.instance.windowBlockingInput||GUIManager.instance.windowShowingCursor))return true;
        var selected=EventSystem.current==null?null:EventSystem.current.currentSelectedGameObject;
        if(selected==null)return false;
        var legacy=selected.GetComponent<InputField>();var tmp=selected.GetComponent<TMP_InputField>();
        return legacy!=null&&legacy.isFocused||tmp!=null&&tmp.isFocused;
    }
    /// <summary>
    /// A notice stays visible for 5 unscaled seconds.
    /// </summary>
    private void Notice(string value){message=value;noticeUntil=Time.unscaledTime+5;Logger.LogInfo("[tick-spawner] "+value);}
    /// <summary>
    /// Any exception closes the panel, so a failing frame does not leave it stuck open.
    /// </summary>
    private void Update(){try{Tick();}catch(Exception exception){Close();Logger.LogError("[tick-spawner] update failed: "+exception);}}
    private void Tick()
    {
        // Polling runs even with the panel closed, so confirmations and timeouts are still
        // handled.
        service.Poll();
        if(!ReferenceEquals(room,PhotonNetwork.CurrentRoom)){room=PhotonNetwork.CurrentRoom;Close();selectedView=0;message="";}
        if(!PhotonNetwork.InRoom||Character.localCharacter==null){Close();panel.ShowNotice("",false);return;}
        if(BlockedInput()){Close();panel.ShowNotice("",false);return;}
        // handledFrame is set before toggling, so a closing press still reserves the keyboard for
        // this frame.
        if(Input.GetKeyDown(KeyCode.N)){handledFrame=Time.frameCount;PanelOpen=!PanelOpen;if(!PanelOpen){Close();return;}}
        if(PanelOpen)
        {
            handledFrame=Time.frameCount;if(Input.GetKeyDown(KeyCode.Escape)){Close();return;}
            // stale marks a previously selected target that has vanished. The selection falls back
            // to the first row, but Enter in this frame only warns, so the tick is not placed on
            // someone the user never chose.
            Rebuild();int index=targets.FindIndex(c=>c.photonView.ViewID==selectedView);bool stale=selectedView!=0&&index<0;if(index<0)index=0;
            if(targets.Count>0)
            {
                // The selection wraps around: index 0 of 5 targets gives (0+5-1)%5 = 4.
                if(Input.GetKeyDown(KeyCode.UpArrow))index=(index+targets.Count-1)%targets.Count;
                if(Input.GetKeyDown(KeyCode.DownArrow))index=(index+1)%targets.Count;
                selectedView=targets[index].photonView.ViewID;
                if(Input.GetKeyDown(KeyCode.Return)||Input.GetKeyDown(KeyCode.KeypadEnter)){if(stale)Notice("刚才的目标已失效，请重新选择后确认");else{service.Request(targets[index]);Close();}}
            }
            else selectedView=0;
            // This is re-checked because a successful Enter has already closed the panel.
            if(PanelOpen)panel.Show(targets,index);
        }
        else panel.Hide();
        panel.ShowNotice(message,Time.unscaledTime<noticeUntil);
    }
    /// <summary>
    /// Duplicates are skipped. The local character sorts first, then players by owner actor number,
    /// then by view ID.
    /// </summary>
    private void Rebuild(){targets.Clear();foreach(Character character in Character.AllCharacters)if(TickSpawnService.Eligible(character)&&!targets.Contains(character))targets.Add(character);
        targets.Sort((a,b)=>{bool la=a==Character.localCharacter,lb=b==Character.localCharacter;if(la!=lb)return la?-1:1;int owner=a.photonView.OwnerActorNr.CompareTo(b.photonView.OwnerActorNr);return owner==0?a.photonView.ViewID.CompareTo(b.photonView.ViewID):owner;});}
    private void Close(){PanelOpen=false;if(panel!=null)panel.Hide();}
    private void OnDisable(){Close();if(panel!=null)panel.ShowNotice("",false);}
    private void OnDestroy(){Close();HuntKeyboardCompatibility.Remove();if(panel!=null)panel.Dispose();if(Instance==this)Instance=null;}
}

internal sealed partial class TickSpawnService
{
    private static readonly System.Reflection.MethodInfo NativeLeg=typeof(Character).GetMethod("GetBodypartRig",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic); private readonly Action<string> notice, log;
    private readonly List<Issued> issued=new List<Issued>();
    /// <summary>
    /// Creating is true while Instantiate is in progress, which makes Poll skip the record.
    /// </summary>
    private sealed class Issued{internal object Room;internal Character Target;internal int ViewId;internal Bugfix Bug;internal GameObject Object;internal float Expires;internal string Name;internal bool Creating,Confirmed;}
    internal TickSpawnService(Action<string> notice,Action<string> log){this.notice=notice;this.log=log;}

    internal static string Name(Character target)
    {
        if(target==null||target.photonView==null)return "未知玩家";
        // When the owner has no nickname, the owner's actor number is shown.
        string nick=target.photonView.Owner==null?null:target.photonView.Owner.NickName; return string.IsNullOrEmpty(nick)?"玩家 "+target.photonView.OwnerActorNr:nick;
    }
    /// <summary>
    /// This counts every entry in Bugfix.AllAttachedBugs mapped to the target, not only ticks
    /// placed by this client.
    /// </summary>
    internal static int Count(Character target){int count=0;foreach(var pair in Bugfix.AllAttachedBugs)if(pair.Key!=null&&pair.Value==target)count++;return count;}
    internal bool Request(Character target)
    {
        if(!Eligible(target)){notice("目标已离开、死亡或尚未加载，未生成蜱虫");return false;}
        // Polling first clears expired or invalid records before the duplicate check. Any record
        // for the same view in the current room, pending or confirmed, blocks a second tick.
        Poll(); int view=target.photonView.ViewID;
        foreach(var active in issued)
        {
            if(!ReferenceEquals(active.Room,PhotonNetwork.CurrentRoom)||active.ViewId!=view)continue;
            notice(active.Confirmed?"本机已给这名玩家生成1只蜱虫，移除后才能再生成":"本机正在给这名玩家生成蜱虫，请勿重复提交");
            return false;
        }
        GameObject spawned=null; object room=PhotonNetwork.CurrentRoom;
        // The record is added before Instantiate and marked Creating, so it is already in place if
        // the spawn throws.
        var record=new Issued{Room=room,Target=target,ViewId=view,Expires=Time.unscaledTime+4,Name=Name(target),Creating=true};issued.Add(record);
        try
        {
            spawned=PhotonNetwork.Instantiate("BugfixOnYou",Vector3.zero,Quaternion.identity);
            var bug=spawned==null?null:spawned.GetComponent<Bugfix>(); var tickView=spawned==null?null:spawned.GetComponent<PhotonView>();
            // The spawned object must carry a Bugfix observed by a synchronized PhotonView that
            // this client owns; otherwise the exception path destroys it.
            if(bug==null||tickView==null||!tickView.IsMine||tickView.Synchronization==ViewSynchronization.Off||tickView.ObservedComponents==null||!tickView.ObservedComponents.Contains(bug))throw new InvalidOperationException("原生蜱虫或Photon同步组件未就绪");
            // The target is checked again, because the room or target may have changed during
            // Instantiate.
            if(!ReferenceEquals(room,PhotonNetwork.CurrentRoom)||!Eligible(target)||target.photonView.ViewID!=view)throw new InvalidOperationException("生成期间目标已失效");
            // Clearing Creating hands the record to Poll, which confirms it or times it out after
            // 4 seconds.
            bug.AttachBug(view);record.Bug=bug;record.Object=spawned;record.Creating=false;
            log("spawn_requested target_actor="+target.photonView.OwnerActorNr+" target_view="+view+" tick_view="+tickView.ViewID+" is_host="+PhotonNetwork.IsMasterClient+" observed_bugfix=true");
            notice("正在给 "+Name(target)+" 生成蜱虫…");return true;
        }
        catch(Exception exception)
        {
            issued.Remove(record);DestroyOwned(spawned,room);log("spawn_failed: "+exception);notice("蜱虫生成失败："+exception.Message);return false;
        }
    }
    internal void Poll()
    {
        // Iterating backwards lets RemoveAt run without skipping entries.
        for(int index=issued.Count-1;index>=0;index--)
        {
            var item=issued[index];
            if(item.Creating)continue;
            // A record from an earlier room is dropped without a destroy call, since DestroyOwned
            // would not act outside that room.
            if(!PhotonNetwork.InRoom||!ReferenceEquals(item.Room,PhotonNetwork.CurrentRoom)){issued.RemoveAt(index);continue;}
            // A destroyed bug or an invalid target drops the record, which frees the target for a
            // new tick. A notice is shown only if the attachment was never confirmed.
            if(item.Bug==null||!Eligible(item.Target)||item.Target.photonView.ViewID!=item.ViewId){DestroyOwned(item.Object,item.Room);issued.RemoveAt(index);if(!item.Confirmed)notice("目标失效，已取消这次蜱虫生成");continue;}
            // Confirmed records are kept so that Request keeps refusing a second tick until this
            // bug is gone.
            if(item.Confirmed)continue;
            Character attached;
            if(Bugfix.AllAttachedBugs.TryGetValue(item.Bug,out attached)&&attached==item.Target)
            {item.Confirmed=true;log("local_attachment_verified target_view="+item.ViewId+"; local issuance limit=1; remote receipt is not measured");notice("本机已给 "+item.Name+" 生成1只蜱虫（总附着 "+Count(item.Target)+" 只）");}
            else if(Time.unscaledTime>=item.Expires){DestroyOwned(item.Object,item.Room);issued.RemoveAt(index);log("attachment_timeout target_view="+item.ViewId);notice("附着超时，已移除本次未成功的蜱虫");}
        }
    }
    /// <summary>
    /// The object is destroyed network-wide only if the player is still in the room where it was
    /// spawned and this client owns its view.
    /// </summary>
    private static void DestroyOwned(GameObject spawned,object expectedRoom)
    {
        if(spawned==null||!PhotonNetwork.InRoom||!ReferenceEquals(expectedRoom,PhotonNetwork.CurrentRoom))return;
        var view=spawned.GetComponent<PhotonView>(); if(view!=null&&view.IsMine)PhotonNetwork.Destroy(spawned);
    }
}
