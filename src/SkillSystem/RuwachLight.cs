/*
 * Runs a 10-second light on a player: Start adds or re-arms one component per player and binds a
 * wisp, and Update scans every 0.25 s, sending one spirit hit to each living enemy within 5 plus
 * its radius. Each target is hit once per cast.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using RagnarokJobs.Items;

namespace RagnarokJobs.SkillSystem {
	public class RuwachLight : MonoBehaviour {
		Player _player; float _damage, _until, _tick;
		/// <summary>
		/// Cleared on every Start, so a recast can hit the same targets again.
		/// </summary>
		readonly HashSet<ZDOID> _hit=new HashSet<ZDOID>();
		SightWisp _wisp;

		public static void Start(Player p, float damage) {
			var c=p.GetComponent<RuwachLight>()??p.gameObject.AddComponent<RuwachLight>();
			c._player=p; c._damage=damage; c._until=Time.time+10f; c._hit.Clear(); c.enabled=true;
			AcolyteVisuals.PlaySound(p.transform.position,"ef_ruwach.wav",1f);

			if(SpellVisuals.RuwachWisp) {
				if(!c._wisp||!c._wisp.Follows(p)) {
					var o=UnityEngine.Object.Instantiate(SpellVisuals.RuwachWisp,
						p.GetCenterPoint()+p.transform.forward*0.5f,Quaternion.identity);
					c._wisp=o.GetComponent<SightWisp>();
				}
			}
			// An existing wisp that already follows the player is rebound, renewing its 10
			// seconds.
			if(c._wisp) c._wisp.Bind(p,10f);
		}

		void Update() {
			if(!_player||_player.IsDead()||Time.time>_until) { enabled=false; return; }
			if((_tick-=Time.deltaTime)>0f) return;
			_tick=0.25f;
			// With no damage the light still runs its time but hits nothing.
			if(_damage<=0f) return;
			foreach(var c in Character.GetAllCharacters()) {
				if(c.IsDead()||!BaseAI.IsEnemy(_player,c)) continue;
				if(c.m_nview==null||!c.m_nview.IsValid()) continue;
				if(Vector3.Distance(c.transform.position,_player.transform.position)>5f+c.GetRadius()) continue;
				if(!_hit.Add(c.GetZDOID())) continue;
				SkillAttacks.SendHit(_player,c,new HitData.DamageTypes{m_spirit=_damage},Skills.SkillType.BloodMagic,SkillDamage.HolyMarker);
			}
		}
	}
}
