/*
 * Builds and refreshes an on-screen beacon manager panel and a separate direction guide text.
 * Ensure creates the whole canvas once, on the first Open or Tick. Button callbacks write straight
 * into plugin settings and then zero nextRefresh, so the next Tick redraws at once. Tick needs a
 * local player and runs every frame, closing the panel on death, teleport, menu or console. It
 * otherwise redraws at most every 0.2 seconds of unscaled time, paging the plugin's visual entries
 * five rows at a time. Selection lives on the plugin as a key, and Dispose destroys the canvas so
 * a later Ensure builds it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TheFifthBeacon;

internal sealed class BeaconWindow {
    private readonly Plugin p;
    private GameObject canvasObject;
    private RectTransform panel;
    private TMP_FontAsset font;
    private TMP_Text summary,permissionText,pageText,selectionText,guide,shareText,hideText;
    private TMP_InputField label;
    private Button share,hide,remove,previousPage,nextPage;
    /// <summary>
    /// Parallel lists of the five row buttons and their captions; index i of each refers to the
    /// same row.
    /// </summary>
    private readonly List<TMP_Text> rows=new();
    private readonly List<Button> rowButtons=new();
    /// <summary>
    /// Sorted snapshot from the last redraw; row clicks index into it, so a click picks the entry
    /// shown then.
    /// </summary>
    private List<BeaconEntry> visible=new();
    private bool open;
    private int page;
    /// <summary>
    /// Unscaled-time deadline for the next redraw; setting it to 0 forces the next Tick to redraw.
    /// </summary>
    private float nextRefresh;
    private static readonly Color Gold=new(.91f,.75f,.42f),Brown=new(.20f,.15f,.12f,.98f);
    internal BeaconWindow(Plugin plugin)=>p=plugin;
    /// <summary>
    /// Notifies BeaconInput only on a real change, builds the UI before showing it, and drops label
    /// focus on close.
    /// </summary>
    internal bool Open{get=>open;set{if(open!=value)BeaconInput.PanelChanged(value);open=value;if(open)Ensure();if(panel)panel.gameObject.SetActive(open);if(!open&&label&&label.isFocused)label.DeactivateInputField();nextRefresh=0f;}}
    /// <summary>
    /// True only while the panel is open and the pointer's screen position lies inside its
    /// rectangle.
    /// </summary>
    internal bool UnderPointer()=>open&&panel&&RectTransformUtility.RectangleContainsScreenPoint(panel,BeaconInput.Pointer);
    private void Ensure(){
        if(canvasObject)return;
        // Uses the inventory screen's player-name font when available, else TextMeshPro's default;
        // font must be set before any Text call below.
        font=InventoryGui.instance&&InventoryGui.instance.m_playerName?InventoryGui.instance.m_playerName.font:TMP_Settings.defaultFontAsset;
        canvasObject=new GameObject("FifthBeacon UI",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler),typeof(GraphicRaycaster));
        var canvas=canvasObject.GetComponent<Canvas>();canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.sortingOrder=80;
        // Scales against 1920x1080, weighting width and height equally, so all coordinates below
        // are reference units.
        var scaler=canvasObject.GetComponent<CanvasScaler>();scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;scaler.referenceResolution=new(1920,1080);scaler.screenMatchMode=CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;scaler.matchWidthOrHeight=.5f;
        panel=Box("Beacon manager",canvasObject.transform,0,0,440,696,Brown);
        // Anchored top-right with a top-left pivot: x -460 places the 440-wide panel 20 units in
        // from the right edge.
        panel.anchorMin=panel.anchorMax=new(1,1);panel.anchoredPosition=new(-460,-90);
        var dragHandle=Box("Drag title",panel,0,0,394,44,new(.12f,.09f,.08f));Text(dragHandle,"THE FIFTH BEACON",14,8,365,30,24,Gold);
        dragHandle.gameObject.AddComponent<BeaconTitleDrag>().Target=panel;
        Button(panel,"X",398,5,34,32,()=>Open=false);
        Text(panel,"NEXT BEACON",14,52,412,24,17,Gold);
        Button(panel,"Signal",14,80,126,34,()=>p.SelectKind(BeaconKind.Signal));
        Button(panel,"Lighthouse",148,80,142,34,()=>p.SelectKind(BeaconKind.Lighthouse));
        // Private becomes Public; any other value becomes Private.
        Button(panel,"Private / public",298,80,128,34,()=>p.Visibility=p.Visibility==Visibility.Private?Visibility.Public:Visibility.Private);
        summary=Text(panel,"",14,119,412,46,17,Color.white);
        for(int i=0;i<BeaconVisuals.Colours.Length;i++){
            // colour copies i so each closure keeps its own index; index 4 is captioned Fifth. At
            // 83 units apart, index 4 ends at 14+4*83+80=426.
            int colour=i;var b=Button(panel,i==4?"Fifth":BeaconVisuals.ColourNames[i],14+i*83,170,80,30,()=>p.Colour=colour);b.GetComponent<Image>().color=Color.Lerp(Brown,BeaconVisuals.Colours[i],.35f);
        }
        // Real-time lifetimes are seconds and game-time ones game days, matching the summary text;
        // Permanent leaves Lifetime unchanged.
        Button(panel,"30 sec",14,209,96,30,()=>{p.Clock=LifetimeClock.RealTime;p.Lifetime=30;});
        Button(panel,"5 min",119,209,96,30,()=>{p.Clock=LifetimeClock.RealTime;p.Lifetime=300;});
        Button(panel,"1 game day",224,209,96,30,()=>{p.Clock=LifetimeClock.GameTime;p.Lifetime=1;});
        Button(panel,"Permanent",329,209,97,30,()=>p.Clock=LifetimeClock.Permanent);
        Text(panel,"Label",14,249,52,30,17,Gold);
        var inputBox=Box("Beacon label",panel,72,246,354,32,new(.09f,.07f,.06f));
        var fieldText=Text(inputBox,"",9,4,336,24,17,Color.white);
        // Each edit stores the cleaned label on the plugin while the field keeps the raw text,
        // capped at 48 characters.
        label=inputBox.gameObject.AddComponent<TMP_InputField>();label.textViewport=inputBox;label.textComponent=fieldText;label.targetGraphic=inputBox.GetComponent<Image>();label.characterLimit=48;label.lineType=TMP_InputField.LineType.SingleLine;label.text=p.Label;label.onValueChanged.AddListener(v=>p.Label=BeaconRules.CleanLabel(v));
        var peer=Button(panel,"",14,285,412,28,()=>p.AllowPeerRemoval.Value=!p.AllowPeerRemoval.Value);permissionText=peer.GetComponentInChildren<TMP_Text>();
        // Key names are read once at build time, so later rebinding does not change this text.
        Text(panel,$"Place on map: {p.MapKey.Value}\nAim placement: {p.AimKey.Value} (close this panel first)",14,320,412,44,15,Gold);
        Text(panel,"BEACONS",14,373,245,25,17,Gold);
        previousPage=Button(panel,"<",295,369,32,28,()=>page=Mathf.Max(0,page-1));
        pageText=Text(panel,"",330,373,54,24,15,Color.white);
        // page may run past the last page here; Tick clamps it on the next redraw.
        nextPage=Button(panel,">",394,369,32,28,()=>page++);
        for(int i=0;i<5;i++){
            // Row maps to page*5+row, so page 2, row 3 selects visible[13]; clicks beyond the list
            // do nothing.
            int row=i;var r=Button(panel,"",14,405+i*33,412,30,()=>{int index=page*5+row;if(index<visible.Count)p.Selected=visible[index].Key;});rowButtons.Add(r);rows.Add(r.GetComponentInChildren<TMP_Text>());
        }
        selectionText=Text(panel,"",14,576,412,43,15,Gold);
        remove=Button(panel,"Remove",14,623,125,32,()=>{var v=Selected();if(v!=null)p.Remove(v.Owner,v.Record.Id);});
        // Only Owner 0 entries toggle; the record is edited in place, then Changed is called.
        share=Button(panel,"",149,623,140,32,()=>{var v=Selected();if(v==null||v.Owner!=0)return;v.Record.Visibility=v.Record.Visibility==Visibility.Public?Visibility.Private:Visibility.Public;p.Changed();});
        shareText=share.GetComponentInChildren<TMP_Text>();
        // If Add reports the key already hidden it is removed instead; Sync then applies the
        // change to the beams.
        hide=Button(panel,"",299,623,127,32,()=>{var v=Selected();if(v==null)return;if(!p.Hidden.Add(v.Key))p.Hidden.Remove(v.Key);p.Visuals.Sync();});
        hideText=hide.GetComponentInChildren<TMP_Text>();
        Text(panel,"Public = mod users only; expires when its owner leaves.",14,664,412,22,14,Gold);
        // Parented to the canvas rather than the panel, so the guide stays visible while the panel
        // is closed.
        guide=Text(canvasObject.transform,"",0,0,720,32,20,Color.white);guide.rectTransform.anchorMin=guide.rectTransform.anchorMax=new(.5f,1);guide.rectTransform.pivot=new(.5f,1);guide.rectTransform.anchoredPosition=new(0,-72);guide.alignment=TextAlignmentOptions.Center;guide.raycastTarget=false;
        panel.gameObject.SetActive(open);
    }
    internal void Tick(){
        Ensure();
        if(Player.m_localPlayer.IsDead()||Player.m_localPlayer.IsTeleporting()||Menu.IsVisible()||Console.IsVisible())Open=false;
        if(Time.unscaledTime<nextRefresh)return;
        nextRefresh=Time.unscaledTime+.2f;
        // The guide updates even while the panel is closed; everything below only while open.
        var selected=Selected();UpdateGuide(selected);if(!open)return;
        // Re-clamps so the panel stays on screen if the canvas size changed since the last drag.
        BeaconTitleDrag.Clamp(panel);
        // Example: RealTime with Lifetime 300 reads "300 seconds"; GameTime with 1.5 reads "1.5
        // game day(s)".
        summary.text=$"{(p.Kind==BeaconKind.Signal?"SIGNAL":"LIGHTHOUSE")}  |  {p.Visibility.ToString().ToUpperInvariant()}  |  {BeaconVisuals.ColourNames[p.Colour]}\nLifetime: {(p.Clock==LifetimeClock.Permanent?"Permanent":p.Lifetime.ToString("0.##")+(p.Clock==LifetimeClock.GameTime?" game day(s)":" seconds"))}";
        permissionText.text="Allow other players to remove new public beacons: "+(p.AllowPeerRemoval.Value?"YES":"NO");
        // Owner 0 entries first, then by creation time. pages is the ceiling of count/5, at least
        // 1: 11 entries give 3, 0 give 1.
        visible=p.Visuals.Entries.Values.OrderBy(v=>v.Owner!=0).ThenBy(v=>v.Record.Created).ToList();int pages=Mathf.Max(1,(visible.Count+4)/5);page=Mathf.Clamp(page,0,pages-1);pageText.text=(page+1)+" / "+pages;pageText.gameObject.SetActive(pages>1);previousPage.gameObject.SetActive(pages>1);nextPage.gameObject.SetActive(pages>1);
        for(int i=0;i<5;i++){
            int index=page*5+i;bool active=index<visible.Count;rowButtons[i].gameObject.SetActive(active);
            if(active){var v=visible[index];rows[i].text=(v.Key==p.Selected?"> ":"")+v.Record.Label+"  ("+p.Visuals.Distance(v.Record).ToString("0")+" m)";rows[i].color=BeaconVisuals.Colours[v.Record.Colour];}
        }
        selected=Selected();selectionText.text=selected==null?"Select a beacon to guide to it, hide it or remove it.":($"{selected.OwnerName} | {selected.Record.Visibility} | {Remaining(selected.Record)}\n{(selected.Record.AllowRemoval?"Owner allows removal by other mod users.":"Owner removal only.")}");
        // Removal is offered for Owner 0 entries or records that allow it; sharing only for Owner
        // 0.
        remove.interactable=selected!=null&&(selected.Owner==0||selected.Record.AllowRemoval);share.interactable=selected!=null&&selected.Owner==0;shareText.text=selected!=null&&selected.Record.Visibility==Visibility.Public?"Make private":"Make public";
        hide.interactable=selected!=null;hideText.text=selected!=null&&p.Hidden.Contains(selected.Key)?"Show beam":"Hide beam";
    }
    /// <summary>
    /// Null when nothing is selected or the selected key is no longer among the visual entries.
    /// </summary>
    private BeaconEntry Selected()=>p.Selected!=null&&p.Visuals.Entries.TryGetValue(p.Selected,out var v)?v:null;
    /// <summary>
    /// Remaining seconds are clamped to 0 to 3650 days; hh shows only the hour within a day, so
    /// 90000 seconds prints 01:00:00.
    /// </summary>
    private static string Remaining(BeaconRecord r)=>r.Clock==LifetimeClock.Permanent?"Permanent":TimeSpan.FromSeconds(Math.Min(Math.Max(0,r.Expires-(r.Clock==LifetimeClock.GameTime?Plugin.GameTime:BeaconRules.NowUtc)),315360000.0)).ToString(@"hh\:mm\:ss")+(r.Clock==LifetimeClock.GameTime?" world time":" remaining");
    private void UpdateGuide(BeaconEntry entry){
        // Shown only for a selected, unhidden beacon within its range while the map and inventory
        // are closed and the player lives.
        bool show=p.ShowGuide.Value&&entry!=null&&!p.Hidden.Contains(entry.Key)&&p.Visuals.Distance(entry.Record)<=p.Visuals.Range(entry.Record)&&!Minimap.IsOpen()&&!InventoryGui.IsVisible()&&!Player.m_localPlayer.IsDead();
        guide.gameObject.SetActive(show);if(!show)return;
        // Both points are flattened to the ground plane so height differences do not skew the
        // angle.
        Vector3 direction=new(entry.Record.X,0,entry.Record.Z);direction-=new Vector3(Player.m_localPlayer.transform.position.x,0,Player.m_localPlayer.transform.position.z);
        var camera=Camera.main;Vector3 forward=camera?camera.transform.forward:Player.m_localPlayer.transform.forward;forward.y=0;
        // Within 15 degrees is AHEAD, beyond 150 BEHIND, positive RIGHT: 40 gives RIGHT, -160
        // gives BEHIND.
        float angle=Vector3.SignedAngle(forward,direction,Vector3.up);string side=Math.Abs(angle)<15?"AHEAD":Math.Abs(angle)>150?"BEHIND":angle>0?"RIGHT":"LEFT";
        guide.color=BeaconVisuals.Colours[entry.Record.Colour];guide.text=p.Visuals.Distance(entry.Record).ToString("0")+" m  |  "+side;
    }
    /// <summary>
    /// Top-left anchor and pivot, so x and y are offsets right and down from the parent's corner; y
    /// is negated.
    /// </summary>
    private static RectTransform Box(string name,Transform parent,float x,float y,float width,float height,Color colour){
        var o=new GameObject(name,typeof(RectTransform),typeof(CanvasRenderer),typeof(Image));var r=o.GetComponent<RectTransform>();r.SetParent(parent,false);
        r.anchorMin=r.anchorMax=r.pivot=new(0,1);r.anchoredPosition=new(x,-y);r.sizeDelta=new(width,height);o.GetComponent<Image>().color=colour;return r;
    }
    private TMP_Text Text(Transform parent,string text,float x,float y,float width,float height,float size,Color colour){
        var o=new GameObject("Text",typeof(RectTransform));o.SetActive(false);var r=o.GetComponent<RectTransform>();r.SetParent(parent,false);
        r.anchorMin=r.anchorMax=r.pivot=new(0,1);r.anchoredPosition=new(x,-y);r.sizeDelta=new(width,height);
        // Rich text is off, so tags in labels show literally.
        var t=o.AddComponent<TextMeshProUGUI>();t.font=font;t.fontSize=size;t.text=text;t.color=colour;t.richText=false;t.raycastTarget=false;t.overflowMode=TextOverflowModes.Ellipsis;o.SetActive(true);return t;
    }
    private Button Button(Transform parent,string caption,float x,float y,float width,float height,Action action){
        var box=Box(caption,parent,x,y,width,height,new(.32f,.25f,.17f));
        var label=Text(box,caption,4,2,width-8,height-4,15,Gold);label.alignment=TextAlignmentOptions.Center;
        var button=box.gameObject.AddComponent<Button>();button.targetGraphic=box.GetComponent<Image>();var c=button.colors;c.highlightedColor=new(1.25f,1.2f,1.1f);c.pressedColor=new(.7f,.65f,.55f);button.colors=c;button.navigation=new Navigation{mode=Navigation.Mode.None};
        // Runs the action, then forces a redraw; exceptions are logged instead of escaping the UI
        // event.
        button.onClick.AddListener(()=>{try{action();nextRefresh=0;}catch(Exception e){p.LogError("Beacon window action",e);}});return button;
    }
    /// <summary>
    /// Clears the row lists so a later Ensure does not append a second set;
    /// BeaconInput.PanelChanged is not called here.
    /// </summary>
    internal void Dispose(){open=false;if(canvasObject)UnityEngine.Object.Destroy(canvasObject);canvasObject=null;panel=null;rows.Clear();rowButtons.Clear();}
}
public sealed class BeaconTitleDrag : MonoBehaviour, IBeginDragHandler, IDragHandler {
    internal RectTransform Target;private Vector2 start,mouse;
    public void OnBeginDrag(PointerEventData e){start=Target.anchoredPosition;mouse=e.position;}
    /// <summary>
    /// Pointer deltas are screen pixels, so dividing by the canvas scale factor converts them to
    /// anchored units.
    /// </summary>
    public void OnDrag(PointerEventData e){Target.anchoredPosition=start+(e.position-mouse)/Target.GetComponentInParent<Canvas>().scaleFactor;Clamp(Target);}
    /// <summary>
    /// With the top-right anchor and top-left pivot, x in [-parent width, -panel width] keeps both
    /// side edges on screen, and y keeps the top and bottom inside.
    /// </summary>
    internal static void Clamp(RectTransform target){var parent=target.parent as RectTransform;if(!parent)return;var p=target.anchoredPosition;p.x=Mathf.Clamp(p.x,-parent.rect.width,-target.rect.width);p.y=Mathf.Clamp(p.y,-parent.rect.height+target.rect.height,0);target.anchoredPosition=p;}
}
