// Stand-in for Unity's UnityEngine.Animator: keeps parameters and the current state; animates nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }

    public class AnimationClip : Object
    {
        public float length { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public float length { get; internal set; }
        public float speed { get; internal set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<int, object> m_params = new Dictionary<int, object>();
        private readonly Dictionary<int, int> m_states = new Dictionary<int, int>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return (int)~crc;
        }

        private AnimationClip Clip(int hash) => runtimeAnimatorController?.animationClips.FirstOrDefault(c => c != null && StringToHash(c.name) == hash);

        public bool HasState(int layerIndex, int stateID) => Clip(stateID) != null;

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
            => Play(StringToHash(stateName), layer, normalizedTime);

        /// <summary>
        /// Only records the hash as the current state of the layer (-1 taken as 0) and ignores
        /// normalizedTime; Unity also starts playing that state.
        /// </summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
            => m_states[Math.Max(0, layer)] = stateNameHash;


        /// <summary>
        /// Does nothing in this stub, unlike Unity, where Animator.Update advances the animator by
        /// deltaTime, so parameters and states set here never lead to motion.
        /// </summary>
        public void Update(float deltaTime)
        {
        }

        /// <summary>
        /// length and speed stay 0 here, while Unity fills them from the playing state.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            m_states.TryGetValue(layerIndex, out int hash);
            return new AnimatorStateInfo { fullPathHash = hash };
        }

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            m_states.TryGetValue(layerIndex, out int hash);
            AnimationClip c = Clip(hash);
            return c == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo { clip = c, weight = 1f } };
        }

        public void SetBool(string name, bool value) => m_params[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => m_params[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => m_params.TryGetValue(id, out object v) && v is bool b && b;
        public void SetFloat(string name, float value) => m_params[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => m_params[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => m_params.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public void SetTrigger(string name) => m_params[StringToHash(name)] = true;
        public void SetTrigger(int id) => m_params[id] = true;
    }
}
