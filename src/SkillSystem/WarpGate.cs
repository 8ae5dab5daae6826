/*
 * Portal whose destination and expiry live on its ZDO, so every client sees them. The owner
 * destroys it once the shared network time passes the expiry. Each client tests its own player
 * against a box in the gate's local space and teleports them, with a 3-second cooldown.
 */
using UnityEngine;
using RagnarokJobs.Items;

namespace RagnarokJobs.SkillSystem {
	public class WarpGate : MonoBehaviour {
		const string KeyDest="RO_WarpDest", KeyUntil="RO_WarpUntil";

		internal ZNetView _nview; float _cooldown; Transform _model; float _born;
		void Awake() { _nview=GetComponent<ZNetView>(); _model=transform.Find("RO_Model"); _born=Time.time; }

		public void Open(Vector3 destination, float seconds) {
			if(!_nview||!_nview.IsValid()) return;
			_nview.GetZDO().Set(KeyDest,destination);
			// Expiry is absolute network time, e.g. now 1000 plus 30 seconds gives 1030.
			_nview.GetZDO().Set(KeyUntil,(float)(ZNet.instance.GetTimeSeconds()+seconds));
		}

		void Update() {
			if(!_nview||!_nview.IsValid()) return;
			var z=_nview.GetZDO();
			// An expiry of 0 means the gate was never opened, so it does nothing.
			var until=z.GetFloat(KeyUntil,0f); if(until<=0f) return;
			var timeLeft=(float)(until-ZNet.instance.GetTimeSeconds());
			if(timeLeft<=0f) { if(_nview.IsOwner()) _nview.Destroy(); return; }

			// Scales from 0 to 1 over the first 0.6 s and back to 0 over the last 0.6 s.
			if(_model) _model.localScale=Vector3.one*Mathf.Clamp01(Mathf.Min((Time.time-_born)/0.6f,timeLeft/0.6f));

			_cooldown-=Time.deltaTime;
			var p=Player.m_localPlayer;
			if(p==null||p.IsDead()||p.IsTeleporting()||_cooldown>0f) return;

			var local=transform.InverseTransformPoint(p.transform.position);
			// Trigger box: 0.85 either side along x, 0.45 along z, and from 0.6 below to 1.5 above
			// the gate origin.
			if(Mathf.Abs(local.x)>0.85f||Mathf.Abs(local.z)>0.45f||local.y<-0.6f||local.y>1.5f) return;
			// Set before the encumbrance check, so the message is shown at most every 3 seconds
			// and the player cannot pass through again right after arriving.
			_cooldown=3f;
			if(p.IsEncumbered()) { p.Message(MessageHud.MessageType.Center,"You're carrying too much to go through"); return; }
			AcolyteVisuals.PlaySound(p.transform.position,"ef_portal.wav",1f);
			// Falls back to the player's own position if no destination is stored, and lands one
			// unit higher.
			p.TeleportTo(z.GetVec3(KeyDest,p.transform.position)+Vector3.up,p.transform.rotation,true);
		}
	}
}
