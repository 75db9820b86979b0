/*
 * Builds and animates the in-world and minimap presence of beacon records: a copied base mesh, a
 * projected light column and halo, a translucent tube, rising rings, spiral accents, a looping hum
 * and a coloured map pin per beacon. Sync is the bookkeeping pass: it merges the local records
 * and, when enabled, the public records of remote peers into Entries keyed "owner/id", keeps pins
 * current, and builds or tears down visuals for the nearest in-range beacons only. Animate runs
 * per frame over the same Entries, positioning and fading whatever Sync left with a Root.
 * Templates, the beam material, tube mesh, dot sprite and fallback clip are created lazily, shared
 * by all entries and released in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Object=UnityEngine.Object;

namespace TheFifthBeacon
{
    internal sealed class BeaconVisuals
    {
        private readonly Plugin plugin;
        /// <summary>
        /// Inactive root that holds every mesh template, so templates never render themselves;
        /// created on first Template call.
        /// </summary>
        private GameObject cache;
        /// <summary>
        /// One material shared by every line renderer and tube; created by the first Line call.
        /// </summary>
        private Material beamMaterial;
        private AudioClip fallbackHum;
        private Texture2D dotTexture;
        private Sprite dotSprite;
        /// <summary>
        /// Minimap the current pins belong to; a change of instance tells Sync that all pins must
        /// be re-added.
        /// </summary>
        private Minimap map;
        /// <summary>
        /// Indexed by BeaconRecord.Colour; the first four also colour the signal accent strands by
        /// strand index.
        /// </summary>
        internal static readonly Color[] Colours={new Color(1f,.34f,.12f),new Color(.3f,.75f,1),new Color(.76f,.88f,.97f),new Color(.4f,.88f,.3f),new Color(1,.78f,.02f)};
        /// <summary>
        /// Parallel to Colours; only the first four names are used, to name the accent strands.
        /// </summary>
        internal static readonly string[] ColourNames={"Fire","Water","Wind","Earth","Fifth Element"};
        internal static int SurfaceMask{get{return LayerMask.GetMask("terrain","piece","static_solid","Default");}}
        private Mesh tubeMesh;

        /// <summary>
        /// Synthesises the clip once: four seconds of 22050 Hz mono made of 110, 165 and 220 Hz
        /// partials, whose weights sum to .6 at most, scaled by a 0.25 Hz swell between .6 and 1.0.
        /// </summary>
        private AudioClip FallbackHum()
        {
            if(fallbackHum)return fallbackHum;
            var samples=new float[22050*4];
            for(int i=0;i<samples.Length;i++)
            {
                double t=i/22050.0,tau=Math.PI*2.0*t;
                samples[i]=(float)((.34*Math.Sin(tau*110.0)+.17*Math.Sin(tau*165.0)+.09*Math.Sin(tau*220.0))*(.8+.2*Math.Sin(tau*.25)));
            }
            fallbackHum=AudioClip.Create("FifthBeacon magical hum",samples.Length,1,22050,false);
            // SetData is found through reflection as the (float[], int) overload and writes the
            // samples from offset 0.
            var set=typeof(AudioClip).GetMethod("SetData",new[]{typeof(float[]),typeof(int)});
            set.Invoke(fallbackHum,new object[]{samples,0});
            return fallbackHum;
        }

        /// <summary>
        /// Builds, once, a 32x32 white sprite whose alpha is 12 minus the pixel's distance from the
        /// centre, clamped: opaque out to radius 11, fading to clear at 12, giving a soft round pin
        /// icon.
        /// </summary>
        private Sprite Dot()
        {
            if(dotSprite)return dotSprite;
            dotTexture=new Texture2D(32,32,TextureFormat.RGBA32,false);
            var pixels=new Color[32*32];
            // Example: pixel (15,15) is .71 from the centre, so alpha 1; a pixel 11.5 away gets
            // alpha .5.
            for(int y=0;y<32;y++)for(int x=0;x<32;x++)pixels[y*32+x]=new Color(1,1,1,Mathf.Clamp01(12f-Vector2.Distance(new Vector2(x,y),new Vector2(15.5f,15.5f))));
            dotTexture.SetPixels(pixels);
            dotTexture.Apply();
            dotSprite=Sprite.Create(dotTexture,new Rect(0,0,32,32),new Vector2(.5f,.5f));
            return dotSprite;
        }

        /// <summary>
        /// Keyed by owner id and record id joined with "/", owner 0 being the local player.
        /// </summary>
        internal readonly Dictionary<string,BeaconEntry> Entries=new Dictionary<string,BeaconEntry>();
        private readonly Dictionary<BeaconKind,GameObject> templates=new Dictionary<BeaconKind,GameObject>();
        private readonly Dictionary<BeaconKind,Sprite> icons=new Dictionary<BeaconKind,Sprite>();

        internal BeaconVisuals(Plugin p){plugin=p;}

        /// <summary>
        /// Scale that pulls a beacon close enough to draw: the larger of the distances to base and
        /// top is compared with a target of 80 or 80% of the far clip, whichever is smaller.
        /// Example: far clip 1000, distance 200 gives 80/200 = .4; any distance up to 80 gives 1.
        /// </summary>
        internal static float ProjectionScale(Vector3 camera,Vector3 origin,float height,float farClip)
        {
            float distance=Mathf.Max(Vector3.Distance(camera,origin),Vector3.Distance(camera,origin+Vector3.up*height));
            return Mathf.Min(1f,Mathf.Min(80f,farClip*.8f)/Mathf.Max(1f,distance));
        }

        // Widths and both endpoints shrink by one common factor, preserving angular shape exactly.
        internal static void ProjectLine(LineRenderer line,float bottom,float top,float startWidth,float endWidth,float scale)
        {
            line.startWidth=startWidth*scale;
            line.endWidth=endWidth*scale;
            // Positions are local because Line turns off world space, so they follow the light
            // root.
            line.SetPosition(0,Vector3.up*bottom*scale);
            line.SetPosition(1,Vector3.up*top*scale);
        }

        /// <summary>
        /// Cross-fade weight, 0 up to 100 units, 1 from 120, smoothed between; 110 gives .5.
        /// </summary>
        internal static float DistantBlend(float distance)
        {
            return Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(100f,120f,distance));
        }

        /// <summary>
        /// Returns the point resting .04 above whichever is higher, the water level (30 when no
        /// zone system exists) or the ground, preferring a downward raycast hit from y=4000 over
        /// the generator height.
        /// </summary>
        internal static Vector3 Surface(Vector3 point)
        {
            float water=ZoneSystem.instance?ZoneSystem.instance.m_waterLevel:30f;
            float ground=WorldGenerator.instance.GetHeight(point.x,point.z);
            if(Physics.Raycast(new Vector3(point.x,4000f,point.z),Vector3.down,out RaycastHit hit,5000f,SurfaceMask,QueryTriggerInteraction.Ignore))ground=hit.point.y;
            point.y=Mathf.Max(ground,water)+.04f;
            return point;
        }

        /// <summary>
        /// Returns a cached mesh-only copy of a native prefab, building it on first request or if
        /// the cached one was destroyed. ZNetScene must exist; it throws when the prefab or its
        /// meshes are missing, and also records the prefab's piece icon.
        /// </summary>
        internal GameObject Template(BeaconKind kind)
        {
            if(templates.TryGetValue(kind,out GameObject existing)&&existing)return existing;
            if(!cache)
            {
                cache=new GameObject("FifthBeacon mesh templates");
                cache.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(cache);
            }

            // Signal beacons copy guard_stone; every other kind copies bonfire.
            string[] names=kind==BeaconKind.Signal?new[]{"guard_stone"}:new[]{"bonfire"};
            GameObject source=null;
            foreach(string name in names)
            {
                source=ZNetScene.instance.GetPrefab(name);
                if(source)break;
            }
            if(!source)throw new InvalidOperationException("No supported native beacon base was available.");
            icons[kind]=source.GetComponent<Piece>()?source.GetComponent<Piece>().m_icon:null;
            GameObject template=new GameObject("FifthBeacon_"+kind+"_Meshes");
            template.transform.SetParent(cache.transform,false);

            var allowedRenderers=new HashSet<Renderer>();
            var excludedRenderers=new HashSet<Renderer>();
            // Renderers of the most detailed LOD are allowed and those of coarser levels excluded,
            // so only one detail level is copied; a renderer listed in both stays allowed.
            foreach(LODGroup group in source.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods=group.GetLODs();
                if(lods.Length>0)foreach(Renderer renderer in lods[0].renderers)allowedRenderers.Add(renderer);
                foreach(LOD lod in lods.Skip(1))foreach(Renderer renderer in lod.renderers)excludedRenderers.Add(renderer);
            }
            CopyMeshes(source.transform,template.transform,allowedRenderers,excludedRenderers,true);
            var meshes=template.GetComponentsInChildren<MeshRenderer>(true);
            if(meshes.Length==0)throw new InvalidOperationException("Native beacon base has no usable meshes: "+source.name);
            // Finds the lowest point of all copied meshes by transforming each of the eight bounds
            // corners into template space.
            float lowestMesh=float.PositiveInfinity;
            foreach(MeshRenderer meshRenderer in meshes)
            {
                MeshFilter meshFilter=meshRenderer.GetComponent<MeshFilter>();
                Bounds b=meshFilter.sharedMesh.bounds;
                for(int i=0;i<8;i++)
                {
                    // Bits 0, 1 and 2 of i choose the minus or plus extent on x, y and z, covering
                    // all eight corners.
                    Vector3 corner=b.center+Vector3.Scale(b.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1));
                    lowestMesh=Mathf.Min(lowestMesh,template.transform.InverseTransformPoint(meshRenderer.transform.TransformPoint(corner)).y);
                }
            }
            // Lifts every child so the lowest corner sits at y=0; a lowest corner at -.3 moves
            // each child up .3, letting the base rest on the target point.
            foreach(Transform child in template.transform)child.localPosition-=Vector3.up*lowestMesh;
            templates[kind]=template;
            return template;
        }

        /// <summary>
        /// Mirrors the hierarchy with fresh objects holding only mesh filter and renderer. The root
        /// copy sits at the origin unrotated but keeps its scale, while children keep their local
        /// pose. Children inactive in themselves are skipped with their subtrees, as are disabled
        /// renderers, and copies cast no shadows.
        /// </summary>
        private static void CopyMeshes(Transform source,Transform destination,HashSet<Renderer> allowed,HashSet<Renderer> excluded,bool root)
        {
            GameObject copy=new GameObject(source.name+"_visual");
            copy.transform.SetParent(destination,false);
            copy.transform.localPosition=root?Vector3.zero:source.localPosition;
            copy.transform.localRotation=root?Quaternion.identity:source.localRotation;
            copy.transform.localScale=source.localScale;

            var filter=source.GetComponent<MeshFilter>();
            var renderer=source.GetComponent<MeshRenderer>();
            if(filter&&filter.sharedMesh&&renderer&&renderer.enabled&&(!excluded.Contains(renderer)||allowed.Contains(renderer)))
            {
                copy.AddComponent<MeshFilter>().sharedMesh=filter.sharedMesh;
                MeshRenderer mesh=copy.AddComponent<MeshRenderer>();
                mesh.sharedMaterials=renderer.sharedMaterials;
                mesh.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
                mesh.receiveShadows=true;
            }
            foreach(Transform child in source)if(child.gameObject.activeSelf)CopyMeshes(child,copy.transform,allowed,excluded,false);
        }

        /// <summary>
        /// Template fills icons as a side effect, so it must run first; the icon is null when the
        /// prefab has no Piece.
        /// </summary>
        internal Sprite Icon(BeaconKind kind)
        {
            Template(kind);
            return icons[kind];
        }

        internal float Range(BeaconRecord r){return r.Kind==BeaconKind.Signal?plugin.SignalRange.Value:plugin.LighthouseRange.Value;}
        private float Height(BeaconRecord r){return r.Kind==BeaconKind.Signal?plugin.SignalHeight.Value:plugin.LighthouseHeight.Value;}
        /// <summary>
        /// Horizontal distance only, ignoring height; requires a local player.
        /// </summary>
        internal float Distance(BeaconRecord r)
        {
            Vector3 player=Player.m_localPlayer.transform.position;
            return new Vector2(player.x-r.X,player.z-r.Z).magnitude;
        }

        /// <summary>
        /// Does nothing unless the plugin is active and a local player exists. Stale entries are
        /// destroyed, new ones added and existing ones updated in place so they keep their pin and
        /// visual, then only the nearest visible beacons keep a Root.
        /// </summary>
        internal void Sync()
        {
            if(!plugin.Active||!Player.m_localPlayer)return;
            if(map!=Minimap.instance)
            {
                // A new map has no archived pins for this client; keep generated records.
                foreach(BeaconEntry old in Entries.Values)old.Pin=null;
                map=Minimap.instance;
            }
            var desired=new Dictionary<string,BeaconEntry>();
            foreach(BeaconRecord local in plugin.Local)AddDesired(desired,0,"You",local);
            if(plugin.ReceivePublic.Value)
                foreach(KeyValuePair<long,RemoteOwner> peer in plugin.Remote.Peers)foreach(BeaconRecord record in peer.Value.Snapshot.Records)AddDesired(desired,peer.Key,peer.Value.Snapshot.Owner,record);
            // Once synchronised, remove beacons that have vanished from the authoritative owner.
            foreach(string key in Entries.Keys.Where(k=>!desired.ContainsKey(k)).ToArray()){DestroyEntry(Entries[key]);Entries.Remove(key);plugin.Hidden.Remove(key);}
            foreach(BeaconEntry wanted in desired.Values)
            {
                if(!Entries.TryGetValue(wanted.Key,out BeaconEntry entry)){entry=wanted;Entries.Add(entry.Key,entry);}
                else
                {
                    // A kind change discards the visual so it is rebuilt from the other template
                    // on this pass.
                    if(entry.Record.Kind!=wanted.Record.Kind&&entry.Root){Object.Destroy(entry.Root);entry.Root=null;}
                    entry.Record=wanted.Record;entry.OwnerName=wanted.OwnerName;
                }
                // Pins are created lazily, which also restores them after a map change cleared
                // them.
                if(map&&entry.Pin==null)
                {
                    entry.Pin=map.AddPin(new Vector3(entry.Record.X,entry.Record.Y,entry.Record.Z),Minimap.PinType.Icon3,PinName(entry),false,false);
                    entry.Pin.m_icon=Dot();
                }
                if(entry.Pin!=null)
                {
                    entry.Pin.m_pos=new Vector3(entry.Record.X,entry.Record.Y,entry.Record.Z);
                    entry.Pin.m_name=PinName(entry);
                    // The icon element may not exist yet, so the colour is applied on a later
                    // pass.
                    if(entry.Pin.m_iconElement)entry.Pin.m_iconElement.color=Colours[entry.Record.Colour];
                }
            }
            // Candidates are not hidden and lie within their kind's range; the closest VisualLimit
            // of them get visuals.
            var nearest=Entries.Values.Where(e=>!plugin.Hidden.Contains(e.Key)&&Distance(e.Record)<=Range(e.Record)).OrderBy(e=>Distance(e.Record)).Take(plugin.VisualLimit.Value);
            var chosen=new HashSet<string>(nearest.Select(e=>e.Key));
            foreach(BeaconEntry entry in Entries.Values)
            {
                if(chosen.Contains(entry.Key))
                {
                    if(!entry.Root)MakeVisual(entry);
                    // Target height is re-checked at most every 2 seconds; map-placed beacons
                    // within 250 units are raycast onto the surface, since their stored height
                    // came from the map.
                    if(Time.unscaledTime>=entry.NextSurface)
                    {
                        entry.NextSurface=Time.unscaledTime+2f;
                        entry.Target=new Vector3(entry.Record.X,entry.Record.Y,entry.Record.Z);
                        if(entry.Record.MapPlaced&&Distance(entry.Record)<250f&&Physics.Raycast(new Vector3(entry.Record.X,4000f,entry.Record.Z),Vector3.down,out RaycastHit hit,5000f,SurfaceMask,QueryTriggerInteraction.Ignore))
                            entry.Target.y=Mathf.Max(hit.point.y,ZoneSystem.instance?ZoneSystem.instance.m_waterLevel:30f)+.04f;
                    }
                }
                else if(entry.Root){Object.Destroy(entry.Root);entry.Root=null;}
            }
        }

        private static string PinName(BeaconEntry e)
        {
            // A blank label or either default label yields a single space, leaving the pin
            // unlabelled.
            return string.IsNullOrWhiteSpace(e.Record.Label)||e.Record.Label=="The Fifth Beacon"||e.Record.Label=="Harbour Beacon"?" ":e.Record.Label;
        }

        private void AddDesired(Dictionary<string,BeaconEntry> desired,long owner,string name,BeaconRecord r)
        {
            // Expired records never enter the desired set, so Sync removes their entries.
            if(BeaconRules.Expired(r,BeaconRules.NowUtc,Plugin.GameTime))return;
            string key=owner+"/"+r.Id;
            // A later record with the same key overwrites an earlier one.
            desired[key]=new BeaconEntry{Key=key,Owner=owner,OwnerName=name,Record=r};
        }

        private void MakeVisual(BeaconEntry e)
        {
            e.Root=new GameObject("FifthBeaconBeacon_"+e.Record.Id);
            var visual=UnityEngine.Object.Instantiate(Template(e.Record.Kind),e.Root.transform,false);
            // The copied base is always shown for signals; other kinds show it only when the
            // bonfire-base option is on.
            visual.SetActive(e.Record.Kind==BeaconKind.Signal||plugin.ShowBonfireBase.Value);
            e.Root.transform.rotation=Quaternion.Euler(0,e.Record.Yaw,0);
            e.Target=new Vector3(e.Record.X,e.Record.Y,e.Record.Z);
            e.Born=Time.unscaledTime;
            // Only a beacon placed on the map less than 3 seconds ago plays the drop-in
            // animation.
            e.Falling=e.Record.MapPlaced&&BeaconRules.NowUtc-e.Record.Created<3;
            e.NextSurface=0f;
            // Core and halo sit under their own transform so Animate can project them toward the
            // camera without moving the base.
            e.LightRoot=new GameObject("Projected light").transform;
            e.LightRoot.SetParent(e.Root.transform,false);
            // These Line calls also create beamMaterial, which the tube below needs; the order
            // matters.
            e.Core=Line(e.LightRoot,"Light column",1.1f,.3f);
            e.Halo=Line(e.LightRoot,"Light halo",4.5f,1.2f);
            GameObject tubeObject=new GameObject("Nearby luminous tube",typeof(MeshFilter),typeof(MeshRenderer));
            tubeObject.transform.SetParent(e.Root.transform,false);
            tubeObject.GetComponent<MeshFilter>().sharedMesh=TubeMesh();
            e.Tube=tubeObject.GetComponent<MeshRenderer>();
            e.Tube.sharedMaterial=beamMaterial;
            e.Tube.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            e.Tube.receiveShadows=false;
            AddHum(e);
            e.Rings=new LineRenderer[3];
            // 33 positions give a closed 32-segment circle, filled in by Animate.
            for(int i=0;i<e.Rings.Length;i++){e.Rings[i]=Line(e.Root.transform,"Ascending light ring",.055f,.055f);e.Rings[i].positionCount=33;}
            if(e.Record.Kind==BeaconKind.Signal)
            {
                // Four accent strands at quarter turns on radius .72; the positions set here are
                // replaced by 25-point spirals in Animate.
                e.Elements=new LineRenderer[4];
                for(int i=0;i<4;i++)
                {
                    var line=Line(e.Root.transform,ColourNames[i]+" accent",.16f,.08f);
                    float rotation=i*Mathf.PI*.5f;
                    var at=new Vector3(Mathf.Cos(rotation)*.72f,.3f,Mathf.Sin(rotation)*.72f);
                    line.SetPosition(0,at);line.SetPosition(1,at+Vector3.up*.7f);
                    e.Elements[i]=line;e.Elements[i].positionCount=25;
                }
            }
            // Only the local player's beacons, or those whose record allows removal, get a hit
            // collider and target, and only when the piece_nonsolid layer exists.
            if(e.Owner==0||e.Record.AllowRemoval)
            {
                int layer=LayerMask.NameToLayer("piece_nonsolid");
                if(layer>=0)
                {
                    e.Root.layer=layer;
                    var collider=e.Root.AddComponent<BoxCollider>();
                    collider.size=new Vector3(.85f,1.8f,.85f);
                    collider.center=Vector3.up*.9f;
                    var target=e.Root.AddComponent<BeaconHitTarget>();
                    target.Owner=e.Owner;
                    target.BeaconId=e.Record.Id;
                }
            }
        }

        /// <summary>
        /// Creates a two-point, camera-facing, local-space line with the given widths; throws if
        /// the Sprites/Default shader cannot be found.
        /// </summary>
        private LineRenderer Line(Transform parent,string name,float start,float end)
        {
            if(!beamMaterial)
            {
                Shader shader=Shader.Find("Sprites/Default");
                if(!shader)throw new InvalidOperationException("No supported beam shader available.");
                beamMaterial=new Material(shader){name="FifthBeacon shared light"};
            }
            GameObject lineObject=new GameObject(name);
            lineObject.transform.SetParent(parent,false);
            var line=lineObject.AddComponent<LineRenderer>();
            line.sharedMaterial=beamMaterial;
            line.useWorldSpace=false;line.positionCount=2;line.startWidth=start;line.endWidth=end;
            line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;line.receiveShadows=false;
            line.alignment=LineAlignment.View;
            return line;
        }

        // A tapered, double-sided light tube with 24 sides and unit radius and height.
        private Mesh TubeMesh()
        {
            // Built once: 25 vertex pairs, the last repeating the first so UVs wrap cleanly;
            // bottom radius 1, top radius .7, alpha fading from .18 at the base to .035 at the
            // top.
            if(tubeMesh)return tubeMesh;
            const int sides=24;
            var vertices=new Vector3[(sides+1)*2];
            var colours=new Color[vertices.Length];
            var uvs=new Vector2[vertices.Length];
            var triangles=new int[sides*12];
            for(int i=0;i<=sides;i++)
            {
                float a=i*Mathf.PI*2f/sides;
                vertices[i*2]=new Vector3(Mathf.Cos(a),0f,Mathf.Sin(a));
                vertices[i*2+1]=new Vector3(Mathf.Cos(a)*.7f,1f,Mathf.Sin(a)*.7f);
                colours[i*2]=new Color(1,1,1,.18f);colours[i*2+1]=new Color(1,1,1,.035f);
                uvs[i*2]=new Vector2(i/(float)sides,0f);uvs[i*2+1]=new Vector2(i/(float)sides,1f);
                if(i==sides)continue;
                int b=i*2;int t=i*12;
                // Each side gets four triangles, two outward and the same two reversed, so 24
                // sides need 288 indices.
                int[] quad={b,b+1,b+2,b+2,b+1,b+3,b+2,b+1,b,b+3,b+1,b+2};
                Array.Copy(quad,0,triangles,t,12);
            }
            tubeMesh=new Mesh{name="Fifth Beacon shared 24-sided tube",vertices=vertices,colors=colours,uv=uvs,triangles=triangles};
            tubeMesh.RecalculateBounds();
            return tubeMesh;
        }

        /// <summary>
        /// Leaves Hum null when the ambient volume is zero or below. Lighthouses borrow a loop from
        /// the bonfire prefab, other kinds from the shield generator loop, taking the first looping
        /// source with a clip of its own or from ZSFX; otherwise the synthesised clip is used.
        /// </summary>
        private void AddHum(BeaconEntry e)
        {
            if(plugin.AmbientVolume.Value<=0)return;
            foreach(string name in e.Record.Kind==BeaconKind.Lighthouse?new[]{"bonfire"}:new[]{"sfx_shieldgenerator_powered_loop"})
            {
                GameObject prefab=ZNetScene.instance.GetPrefab(name);
                if(!prefab)continue;
                foreach(AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
                {
                    if(!source.loop)continue;
                    AudioClip clip=source.clip;
                    var zsfx=source.GetComponent<ZSFX>();
                    if(!clip&&zsfx&&zsfx.m_audioClips!=null)clip=zsfx.m_audioClips.FirstOrDefault(c=>c);
                    if(!clip)continue;
                    e.Hum=e.Root.AddComponent<AudioSource>();e.Hum.clip=clip;
                    e.Hum.outputAudioMixerGroup=source.outputAudioMixerGroup;
                    e.Hum.loop=true;e.Hum.playOnAwake=false;e.Hum.spatialBlend=1;
                    e.Hum.rolloffMode=AudioRolloffMode.Logarithmic;e.Hum.minDistance=2;e.Hum.maxDistance=25;
                    // Volume starts at 0; Animate fades it in.
                    e.Hum.dopplerLevel=0;e.Hum.volume=0;return;
                }
            }
            e.Hum=e.Root.AddComponent<AudioSource>();e.Hum.clip=FallbackHum();
            e.Hum.loop=true;e.Hum.playOnAwake=false;e.Hum.spatialBlend=1;
            e.Hum.rolloffMode=AudioRolloffMode.Logarithmic;e.Hum.minDistance=2;e.Hum.maxDistance=25;
            e.Hum.dopplerLevel=0;e.Hum.volume=0;
        }


        /// <summary>
        /// Per-frame pass over entries that have a Root. It moves the base, cross-fades between the
        /// near tube and the far projected column, drives the hum, and redraws rings and accent
        /// strands from unscaled time.
        /// </summary>
        internal void Animate()
        {
            foreach(BeaconEntry e in Entries.Values)
            {
                if(!e.Root)continue;
                float age=Mathf.Clamp01((Time.unscaledTime-e.Born)/.85f);
                // Drop height eases from 8 to 0 over .85 s: half way in, 8*(1-.25) = 6.
                float fall=e.Falling?8f*(1f-age*age):0f;
                e.Root.transform.position=e.Target+Vector3.up*fall;
                var camera=Camera.main;
                float height=Height(e.Record);
                float distance=Distance(e.Record);
                float distant=DistantBlend(distance);
                bool closeVisual=distant<1f;
                // Between 100 and 120 units both the column and the tube are drawn, the tube
                // fading as the column fades in.
                e.Core.enabled=e.Halo.enabled=distant>0f;
                e.Tube.gameObject.SetActive(closeVisual);
                if(closeVisual)
                {
                    float pulse=1f+.045f*Mathf.Sin(Time.unscaledTime*1.5f);
                    e.Tube.transform.localPosition=Vector3.down*.1f;
                    e.Tube.transform.localScale=new Vector3(.7f*pulse,height,.7f*pulse);
                    Color colour=Colours[e.Record.Colour];colour.a=1f-distant;
                    e.Tint.SetColor("_TintColor",colour);e.Tint.SetColor("_Color",colour);
                    e.Tube.SetPropertyBlock(e.Tint);
                }
                if(e.Hum)
                {
                    bool closeEnough=distance<25f;
                    if(closeEnough&&!e.Hum.isPlaying)e.Hum.Play();
                    else if(!closeEnough&&e.Hum.isPlaying)e.Hum.Stop();
                    // Volume moves toward its goal at .15 per second of unscaled time.
                    e.Hum.volume=Mathf.MoveTowards(e.Hum.volume,closeEnough?plugin.AmbientVolume.Value:0f,Time.unscaledDeltaTime*.15f);
                }
                float scale=1f;
                if(camera)
                {
                    Vector3 actual=e.Root.transform.position;
                    scale=ProjectionScale(camera.transform.position,actual,height,camera.farClipPlane);
                    // The light root is placed along the camera ray at the scaled fraction, and
                    // ProjectLine shrinks widths and length by the same factor. Example: scale .4
                    // at 200 units puts the column 80 units away with a core width of .44 instead
                    // of 1.1, so it looks unchanged.
                    e.LightRoot.position=camera.transform.position+(actual-camera.transform.position)*scale;
                }
                else e.LightRoot.localPosition=Vector3.zero;
                e.LightRoot.localScale=Vector3.one;
                Color c=Colours[e.Record.Colour];
                const float alpha=.9f;
                // Lighthouses pulse between .44 and 1.0, signals hold .9, and either is multiplied
                // by the distance blend.
                float pulseAlpha=(e.Record.Kind==BeaconKind.Lighthouse?.72f+.28f*Mathf.Sin(Time.unscaledTime*1.7f):alpha)
                                 *distant;
                c.a=pulseAlpha;e.Core.startColor=c;c.a*=.5f;e.Core.endColor=c;
                // Halo starts at a fifth of the core alpha and fades to clear at the top.
                c=Colours[e.Record.Colour];c.a=pulseAlpha*.2f;e.Halo.startColor=c;c.a=0f;e.Halo.endColor=c;
                ProjectLine(e.Core,-.1f,height,1.1f,.3f,scale);
                ProjectLine(e.Halo,-.1f,height,4.5f,1.2f,scale);
                for(int i=0;i<e.Rings.Length;i++)
                {
                    LineRenderer ring=e.Rings[i];
                    ring.gameObject.SetActive(distance<120f);if(distance>=120f)continue;
                    // Three rings offset by a third of a cycle; a cycle lasts about 5.6 s, rising
                    // 4 units while widening from .65 to 1.2 and peaking in alpha mid-rise.
                    float phase=Mathf.Repeat(Time.unscaledTime*.18f+i/3f,1f);
                    float radius=.65f+phase*.55f;
                    c=Colours[e.Record.Colour];c.a=.65f*Mathf.Sin(phase*Mathf.PI);
                    ring.startColor=ring.endColor=c;
                    for(int p=0;p<33;p++){float a=p*Mathf.PI*2f/32f;ring.SetPosition(p,new Vector3(Mathf.Cos(a)*radius,-.1f+phase*4f,Mathf.Sin(a)*radius));}
                }
                if(e.Elements!=null)
                {
                    bool closeEnough=Distance(e.Record)<120f;
                    for(int element=0;element<e.Elements.Length;element++)
                    {
                        LineRenderer strand=e.Elements[element];
                        if(!strand)continue;
                        strand.gameObject.SetActive(closeEnough);
                        if(!closeEnough)continue;
                        c=Colours[element];c.a=.6f+.2f*Mathf.Sin(Time.unscaledTime*1.6f+element);
                        strand.startColor=c;c.a=0f;strand.endColor=c;
                        // Each strand climbs 6 units in a full turn, narrowing from radius .75 to
                        // .225 and rotating over time.
                        for(int p=0;p<25;p++)
                        {
                            float t=p/24f;
                            float twist=element*Mathf.PI*.5f+t*Mathf.PI*2f-Time.unscaledTime*.7f;
                            float radius=.75f*(1f-t*.7f);
                            strand.SetPosition(p,new Vector3(Mathf.Cos(twist)*radius,-.1f+t*6f,Mathf.Sin(twist)*radius));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the pin only while the map it belongs to is still alive.
        /// </summary>
        private void DestroyEntry(BeaconEntry e)
        {
            if(map&&e.Pin!=null)map.RemovePin(e.Pin);
            if(e.Root)UnityEngine.Object.Destroy(e.Root);
        }
        /// <summary>
        /// Clears entries but leaves the hidden set as it is.
        /// </summary>
        internal void Clear()
        {
            foreach(BeaconEntry e in Entries.Values)DestroyEntry(e);
            Entries.Clear();
        }
        /// <summary>
        /// Destroys the shared assets and empties the caches so a later Template call rebuilds
        /// them.
        /// </summary>
        internal void Dispose()
        {
            Clear();
            if(cache)UnityEngine.Object.Destroy(cache);
            if(beamMaterial)UnityEngine.Object.Destroy(beamMaterial);
            if(tubeMesh)UnityEngine.Object.Destroy(tubeMesh);
            if(fallbackHum)UnityEngine.Object.Destroy(fallbackHum);
            if(dotSprite)UnityEngine.Object.Destroy(dotSprite);
            if(dotTexture)UnityEngine.Object.Destroy(dotTexture);
            templates.Clear();icons.Clear();
        }
    }
}
