/*
 * Keeps one extra inventory for the local player, sized by the merchant skill level, stored as
 * base64 in the player's custom data and opened through a hidden Container parented to the player.
 * Get loads it on first use or when the owner changes, then Resize moves items in rows beyond the
 * current height into a locked list and returns them once their row and cell are free. OnChanged
 * saves visible and locked items together, so a level drop loses nothing. Publish writes a shown
 * flag to the player's ZDO, which PackModels polls to hang a pack model on each flagged player;
 * ArcherVisuals separately builds a particle effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RagnarokJobs.Items;
using RagnarokJobs.SkillSystem;

namespace RagnarokJobs.SkillSystem {
	public static class AdventurersPack {
		/// <summary>
		/// MaxRows is the height used when saving, loading and dumping to a grave; the live height
		/// comes from the level in Resize.
		/// </summary>
		public const int Width=4; public const int MaxRows=4;
		const string SaveKey="RO_AdventurersPack";
		internal const string ShownKey="RO_PackShown";
		/// <summary>
		/// The pack belongs to one owner at a time; Get reloads it from scratch when a different
		/// player asks.
		/// </summary>
		static Inventory _inventory; static Player _owner;
		/// <summary>
		/// True only while Load deserializes, so OnChanged does not save a half-loaded pack and
		/// Fits does not reject loaded items.
		/// </summary>
		static bool _loading;

		/// <summary>
		/// Items sitting in rows above the current height; kept out of the visible grid but still
		/// saved, checked for teleport and sent to the grave.
		/// </summary>
		static readonly List<ItemDrop.ItemData> _locked=new List<ItemDrop.ItemData>();

		/// <summary>
		/// Level 3 gives 12 slots and a 120 weight limit.
		/// </summary>
		public static int Slots(int lv) { return Width*lv; }
		public static float WeightLimit(int lv) { return 40f*lv; }

		/// <summary>
		/// Non-merchants get level 0, which means a 0 weight limit, though Resize still gives one
		/// row.
		/// </summary>
		public static int Level(Player p) { return Merchant.IsMerchant(p)?SkillData.EffectiveLevel(p,"adventurers_pack"):0; }

		/// <summary>
		/// Only the local player gets a pack; others get null. Resize runs on every call so the
		/// height follows level changes.
		/// </summary>
		public static Inventory Get(Player p) {
			if(p==null||p!=Player.m_localPlayer) return null;
			if(_owner!=p||_inventory==null) Load(p);
			Resize(p);
			return _inventory;
		}

		public static bool IsPack(Inventory inv) { return inv!=null&&inv==_inventory; }
		public static bool IsPack(Container c) { return c!=null&&c==_container; }

		static void Resize(Player p) {
			// At least one row, even at level 0.
			int rows=Mathf.Max(1,Level(p));
			var items=_inventory.GetAllItems();
			bool changed=false;
			// Walks backwards so RemoveAt does not skip the next item.
			for(int i=items.Count-1;i>=0;i--) if(items[i].m_gridPos.y>=rows) { _locked.Add(items[i]); items.RemoveAt(i); changed=true; }
			for(int i=_locked.Count-1;i>=0;i--) {
				// A locked item comes back only if its row fits and its cell is empty; level 3 to
				// 2 locks an item at y=2, and back to 3 restores it if (x,2) is still free.
				var item=_locked[i]; if(item.m_gridPos.y>=rows||_inventory.GetItemAt(item.m_gridPos.x,item.m_gridPos.y)!=null) continue;
				items.Add(item); _locked.RemoveAt(i); changed=true;
			}
			if(_inventory.m_height!=rows) _inventory.m_height=rows;
			// Changed raises m_onChanged, which leads to OnChanged saving the new layout.
			if(changed) _inventory.Changed();
			UpdateName(p);
		}

		/// <summary>
		/// Visible items followed by locked ones; used by saving and the teleport check.
		/// </summary>
		static IEnumerable<ItemDrop.ItemData> All { get { return _inventory.GetAllItems().Concat(_locked); } }

		static void UpdateName(Player p) {
			// A weight of 37.2 at level 1 shows as 38/40.
			var name="Adventurer's Pack  "+Mathf.CeilToInt(_inventory.GetTotalWeight())+"/"+WeightLimit(Level(p));
			if(_locked.Count>0) name+="  · "+_locked.Count+" locked";
			if(_inventory.m_name!=name) _inventory.m_name=name;
		}
		static void Load(Player p) {
			_owner=p; _locked.Clear();

			// The height is raised to MaxRows before loading so items stored in any row load; the
			// next Resize locks the ones that no longer fit.
			_inventory=new Inventory("Adventurer's Pack",null,Width,Mathf.Max(1,Level(p)));
			if(p.m_customData.TryGetValue(SaveKey,out var data)&&!string.IsNullOrEmpty(data)) {
				try { _loading=true; _inventory.m_height=MaxRows; _inventory.Load(new ZPackage(data)); }
				catch(Exception e) { Plugin.Log.LogWarning("Adventurer's Pack: couldn't load ("+e.Message+")"); }
				finally { _loading=false; }
			}
			// Subscribed after loading, so the load itself never triggers a save.
			_inventory.m_onChanged+=OnChanged;
		}
		static void OnChanged() {
			if(_loading||_owner==null||_inventory==null) return;
			UpdateName(_owner);
			// A throwaway full-height inventory lets locked items be saved at their own grid
			// positions next to the visible ones.
			var save=new Inventory("",null,Width,MaxRows);
			save.GetAllItems().AddRange(All);
			var pkg=new ZPackage();
			save.Save(pkg);
			_owner.m_customData[SaveKey]=pkg.GetBase64();
		}

		/// <summary>
		/// Checks current weight plus count times unit weight against the limit with 0.01 slack; a
		/// negative count counts as 0. At level 1, 38 plus two items of 1.5 gives 41, over 40.01,
		/// so it fails.
		/// </summary>
		public static bool Fits(ItemDrop.ItemData item, int count) {
			if(_loading||_owner==null||item==null) return true;
			return _inventory.GetTotalWeight()+item.m_shared.m_weight*Mathf.Max(0,count)<=WeightLimit(Level(_owner))+0.01f;
		}
		internal static bool Loading { get { return _loading; } }

		public static bool Teleportable(Player p) {
			// Get runs first so the pack is loaded before All reads it; any item, locked ones
			// included, that cannot teleport blocks teleporting unless the world's NoTeleport key
			// is set.
			return Get(p)==null||All.All(i=>i.m_shared.m_teleportable)||ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoTeleport);
		}
		public static void TooHeavy() { Player.m_localPlayer?.Message(MessageHud.MessageType.Center,"The pack is too heavy ("+WeightLimit(Level(Player.m_localPlayer))+" max)"); }

		static Container _container;
		public static bool Open(SkillContext c) {
			var p=c.Player; var inventory=Get(p);
			if(inventory==null||InventoryGui.instance==null) return false;
			// The container is reused while it is still a child of this player; otherwise it is
			// replaced by a new inactive child that shares the player's network view.
			if(_container==null||_container.transform.parent!=p.transform) {
				if(_container) UnityEngine.Object.Destroy(_container.gameObject);
				var go=new GameObject(SaveKey); go.SetActive(false);
				go.transform.SetParent(p.transform,false);
				_container=go.AddComponent<Container>(); _container.m_nview=p.m_nview;
			}
			// Size and inventory are copied on every open because the pack's height may have
			// changed since the last one.
			_container.m_name="Adventurer's Pack"; _container.m_width=inventory.m_width; _container.m_height=inventory.m_height; _container.m_inventory=inventory;
			InventoryGui.instance.Show(_container,1); RoClientAudio.Play(RoClientAudio.Get(@"data\wav\effect\mc_pack_open.wav"),p.transform.position);
			return true;
		}

		public static void ToGrave(Player p) {
			// Does nothing when the pack and locked list are both empty or the NoCorpseRun world
			// key is set.
			var items=Get(p); if(items==null||items.NrOfItems()+_locked.Count==0||ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCorpseRun)) return;
			// Locked items are merged back at full height so they go along with the rest.
			items.GetAllItems().AddRange(_locked); _locked.Clear(); items.m_height=MaxRows;
			// With keep-inventory or keep-items world settings the pack is kept instead of
			// dropped.
			if(ZoneSystem.instance.GetGlobalKey(GlobalKeys.KeepInventory)||ZoneSystem.instance.GetGlobalKey(GlobalKeys.KeepItems)) { Resize(p); return; }

			// The tombstone is spawned 0.8 units behind the player's center.
			var grave=UnityEngine.Object.Instantiate(p.m_tombstone,p.GetCenterPoint()-p.transform.forward*0.8f,p.transform.rotation);
			grave.GetComponent<Container>().GetInventory().MoveInventoryToGrave(items);
			var profile=Game.instance.GetPlayerProfile();
			grave.GetComponent<TombStone>().Setup(profile.GetName()+"'s pack",profile.GetPlayerID());
		}

		public static void Publish(Player p) {
			// Only the owner of the player's network object writes the flag, and only when it
			// differs from the stored value.
			var z=p.m_nview?p.m_nview.GetZDO():null; if(z==null||!p.m_nview.IsOwner()) return;
			bool shown=Level(p)>0;
			if(z.GetBool(ShownKey)!=shown) z.Set(ShownKey,shown);
		}
		public static void Destroy() { if(_container) UnityEngine.Object.Destroy(_container.gameObject); _container=null; PackModels.DestroyAll(); }
	}

	/// <summary>
	/// One persistent instance polls all players; Worn maps each player to the model hung on them,
	/// and the mesh and materials are built once and shared.
	/// </summary>
	public class PackModels : MonoBehaviour {
		static PackModels _instance;
		static readonly Dictionary<Player,GameObject> Worn=new Dictionary<Player,GameObject>();
		static WeaponModels.Model _data;
		static Material[] _materials;
		static Mesh _mesh;
		float _next;

		public static void Create() {
			if(_instance) return;
			var go=new GameObject("RagnarokJobs_PackModels"); UnityEngine.Object.DontDestroyOnLoad(go);
			_instance=go.AddComponent<PackModels>();
		}

		public static void DestroyAll() {
			foreach(var worn in Worn.Values) if(worn) UnityEngine.Object.Destroy(worn);
			Worn.Clear();
			if(_instance) UnityEngine.Object.Destroy(_instance.gameObject); _instance=null;
		}

		void Update() {
			// Polls at most once a second.
			if(Time.time<_next) return; _next=Time.time+1f;
			foreach(var p in Player.GetAllPlayers()) {
				var z=p&&p.m_nview?p.m_nview.GetZDO():null;
				// A model is wanted only for living players with the flag; an entry counts only
				// while its model object still exists.
				bool shown=z!=null&&z.GetBool(AdventurersPack.ShownKey)&&!p.IsDead(), has=Worn.TryGetValue(p,out var worn)&&worn;
				// Hang may return null; that entry then counts as missing and is retried next
				// poll.
				if(shown&&!has) Worn[p]=Hang(p);
				else if(!shown&&has) { UnityEngine.Object.Destroy(worn); Worn.Remove(p); }
			}
			// Removes entries whose Player object has been destroyed.
			foreach(var p in Worn.Keys.Where(k=>!k).ToList()) Worn.Remove(p);
		}

		static GameObject Hang(Player p) {
			var body=p.m_visEquipment?p.m_visEquipment.m_bodyModel:null;
			if(!body||!body.sharedMesh) return null;
			var bones=body.bones;
			int spine=Array.FindIndex(bones,b=>b&&b.name=="Spine2");
			if(spine<0||spine>=body.sharedMesh.bindposes.Length) return null;
			if(!Build(body)) return null;
			// Maps the Spine2 bone's bind space into player space; its inverse, applied under the
			// bone, makes the model's own coordinates act as player-root coordinates in the bind
			// pose.
			var local=p.transform.worldToLocalMatrix*body.transform.localToWorldMatrix*body.sharedMesh.bindposes[spine].inverse;
			var pose=local.inverse;
			var model=new GameObject("RO_PackModel"){layer=body.gameObject.layer};
			model.transform.SetParent(bones[spine],false);
			model.transform.localPosition=pose.GetColumn(3); model.transform.localRotation=pose.rotation; model.transform.localScale=pose.lossyScale;
			model.AddComponent<MeshFilter>().sharedMesh=_mesh;
			model.AddComponent<MeshRenderer>().sharedMaterials=_materials;
			return model;
		}

		static bool Build(SkinnedMeshRenderer body) {
			// Built once; fails while the model data or the BronzeAxe material is unavailable, so
			// Hang tries again later.
			if(_mesh) return true;
			_data=WeaponModels.Load("RO_AdventurersPack");
			var axe=AxeTemplate();
			if(_data==null||!axe) return false;
			_mesh=WeaponModels.MakeMesh(_data,"RO_AdventurersPack");
			_materials=WeaponModels.Materials(_data,axe,"RO_AdventurersPack");
			return true;
		}
		static Material AxeTemplate() {
			var axe=ObjectDB.instance?ObjectDB.instance.GetItemPrefab("AxeBronze"):null;
			var mr=axe?axe.GetComponentInChildren<MeshRenderer>(true):null;
			return mr?mr.sharedMaterial:null;
		}
	}

	public static class ArcherVisuals {
		public static GameObject Concentration { get; private set; }
		public const string ConcentrationSound=@"data\wav\effect\ac_concentration.wav";

		/// <summary>
		/// Converts sprite pixels to world units at 50 per unit, so 256 px becomes 5.12.
		/// </summary>
		const float Px=1f/50f;

		static readonly (string,string)[] RoTextures={("Implode","pokjuk_d.bmp"),("Sparkle","pokjuk_c.bmp"),("Streak","lens_b.bmp")};

		public static void Register() {
			VanillaPrefabs.WhenReady(delegate {
				// Reuses an already registered prefab by name before building a new one.
				Concentration=VanillaPrefabs.Existing("RO_Fx_Concentration")??Build("RO_Fx_Concentration");
				FxBuilder.ApplyMaterials(Concentration);
				FxBuilder.ApplyRoTextures(Concentration,RoTextures);
				RoClientAudio.Get(ConcentrationSound);
			});
		}

		static GameObject Build(string name) {
			var go=FxBuilder.Create(name,1.5f);
			go.AddComponent<RoSound>().Path=ConcentrationSound;
			Vector3 at=Vector3.up*1f;

			// Three shrinking layers start at frames 0, 3 and 6, each lasting 8 frames and going
			// from 256 to 64 px.
			for(int i=0;i<3;i++) Layer(go,"Implode"+i,at,i*3,8,256,64,1,1,0);

			Layer(go,"Sparkle0",at,10,14,128,192,1,1,0);
			Layer(go,"Sparkle1",at,12,15,128,192,1,1,0);
			Layer(go,"Sparkle2",at,19,21,128,192,1,.5f,0, 180);
			Layer(go,"Sparkle3",at,19,21,128,192,1,.5f,0, 90);

			for(int d=0;d<2;d++) {
				// The second streak mirrors the first's rotation and starts two frames (1/30 s)
				// later.
				float mirror=d==1?-1:1, delay=d*2/60f;
				FxBuilder.Particles(go,"Streak"+d,ps=>{
					var main=ps.main; main.duration=.1f; main.startDelay=delay;
					main.startLifetime=10/60f; main.startSpeed=0;
					main.startSize3D=true; main.startSizeX=6*Px; main.startSizeY=256*Px;
					main.startRotation=-2.2340214f*mirror; main.maxParticles=1;
					FxBuilder.Burst(ps,1);
					var sol=ps.sizeOverLifetime; sol.enabled=true; sol.separateAxes=true;
					sol.x=new ParticleSystem.MinMaxCurve(1);
					// The streak grows lengthwise from 15/320 of its size to full over its life
					// while its width stays fixed.
					sol.y=new ParticleSystem.MinMaxCurve(1,AnimationCurve.Linear(0,15/320f,1,1));
					var rot=ps.rotationOverLifetime; rot.enabled=true; rot.z=new ParticleSystem.MinMaxCurve(53.616512f*mirror);
					Alpha(ps,.5f,.5f,0);
				},at+Vector3.up*.1f);
			}
			FxBuilder.Register(go);
			return go;
		}

		/// <summary>
		/// Frames are counted at 60 per second, and the growth factor is toPx/fromPx, so 128 to 192
		/// grows by 1.5.
		/// </summary>
		static void Layer(GameObject go, string name, Vector3 at, int startFrame, int frames, int fromPx, int toPx, float a0, float a1, float a2, float rotation=0) {
			FxBuilder.Particles(go,name,ps=>{
				var main=ps.main; main.duration=.1f;
				main.startDelay=startFrame/60f; main.startLifetime=frames/60f; main.startSpeed=0;
				main.startSize=fromPx*Px; main.startRotation=rotation*Mathf.Deg2Rad; main.maxParticles=1;
				FxBuilder.Burst(ps,1);
				FxBuilder.Grow(ps,1,(float)toPx/fromPx);
				Alpha(ps,a0,a1,a2);
			},at);
		}
		/// <summary>
		/// Alpha keys sit at the start, at 60% of the life and at the end.
		/// </summary>
		static void Alpha(ParticleSystem ps, float a, float b, float c) {
			var col=ps.colorOverLifetime; col.enabled=true;
			var g=new Gradient();
			g.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},
				new[]{new GradientAlphaKey(a,0),new GradientAlphaKey(b,.6f),new GradientAlphaKey(c,1)});
			col.color=g;
		}
	}
}
