/*
 * Loads four embedded 16-bit PCM WAV resources into Unity audio clips on first use, and plays them
 * as one-shots through a hidden child audio source on the given object. Each public entry point
 * calls Load while attempted is false. Load reaches AudioClip and AudioSource only by reflection,
 * and caches the PlayOneShot method and the volume property that Play needs. If Load fails, later
 * clips stay unset and the play methods return silently. Release destroys the clips and clears
 * attempted, so the next call loads again.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BelteVo
{
    public static class SurfaceAudio
    {
        /// <summary>
        /// Set at the start of Load, so a load that throws is not retried on every play call; only
        /// Release clears it.
        /// </summary>
        private static bool attempted;
        private static UnityEngine.Object sandClip;
        private static UnityEngine.Object bubbleClip;
        private static UnityEngine.Object leavesClip;
        private static UnityEngine.Object quicksandClip;
        /// <summary>
        /// The play methods test oneShot to tell whether Load got through every clip.
        /// </summary>
        private static Type sourceType;
        private static MethodInfo oneShot;
        private static PropertyInfo volume;
        /// <summary>
        /// Reading this triggers the lazy load, so it may create all four clips.
        /// </summary>
        public static UnityEngine.Object QuicksandClip { get { if (!attempted) Load(); return quicksandClip; } }
        private static void Load()
        {
            attempted = true;
            try
            {
                // Passing true makes GetType throw when the audio module cannot be found, which
                // sends control to the catch block with every clip still null.
                Type clipType = Type.GetType("UnityEngine.AudioClip, UnityEngine.AudioModule", true);
                sourceType = Type.GetType("UnityEngine.AudioSource, UnityEngine.AudioModule", true);
                byte[] bytes;
                using (Stream s = typeof(SurfaceAudio).Assembly.GetManifestResourceStream("BelteVo.Sand.wav"))
                using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); bytes = m.ToArray(); }
                // In the standard 44-byte WAV header, offset 22 holds the channel count and offset
                // 34 the bits per sample, so only mono 16-bit files pass; offset 24, read next, is
                // the sample rate.
                if (bytes.Length < 44 || BitConverter.ToInt16(bytes, 22) != 1 || BitConverter.ToInt16(bytes, 34) != 16) throw new InvalidDataException("Formato de audio da areia invalido.");
                int rate = BitConverter.ToInt32(bytes, 24), count = (bytes.Length - 44) / 2; float[] samples = new float[count];
                // Each 16-bit sample is scaled into Unity's float range: 16384 becomes 0.5 and
                // -32768 becomes -1.
                for (int i = 0; i < count; i++) samples[i] = BitConverter.ToInt16(bytes, 44 + 2 * i) / 32768f;
                MethodInfo create = clipType.GetMethod("Create", new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(bool) });
                sandClip = (UnityEngine.Object)create.Invoke(null, new object[] { "MELVOLIN sand scuff", count, 1, rate, false });
                MethodInfo data = clipType.GetMethod("SetData", new[] { typeof(float[]), typeof(int) });
                if (!(bool)data.Invoke(sandClip, new object[] { samples, 0 })) throw new InvalidDataException("Audio da areia nao carregou.");
                // The bubble, leaves and quicksand files are parsed the same way, taking sample
                // data from byte 44 onward and the rate from offset 24.
                using (Stream s = typeof(SurfaceAudio).Assembly.GetManifestResourceStream("BelteVo.Bubble.wav"))
                using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); bytes = m.ToArray(); }
                float[] bubble = new float[(bytes.Length - 44) / 2];
                for (int i = 0; i < bubble.Length; i++) bubble[i] = BitConverter.ToInt16(bytes, 44 + 2 * i) / 32768f;
                bubbleClip = (UnityEngine.Object)create.Invoke(null, new object[] { "Bubble water pop", bubble.Length, 1, BitConverter.ToInt32(bytes, 24), false });
                if (!(bool)data.Invoke(bubbleClip, new object[] { bubble, 0 })) throw new InvalidDataException("Audio de bolha nao carregou.");
                using (Stream s = typeof(SurfaceAudio).Assembly.GetManifestResourceStream("BelteVo.Leaves.wav"))
                using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); byte[] leavesBytes = m.ToArray(); float[] leaves = new float[(leavesBytes.Length - 44) / 2]; for (int i = 0; i < leaves.Length; i++) leaves[i] = BitConverter.ToInt16(leavesBytes, 44 + i * 2) / 32768f; leavesClip = (UnityEngine.Object)create.Invoke(null, new object[] { "MELVOLIN leaves rustle", leaves.Length, 1, BitConverter.ToInt32(leavesBytes, 24), false }); data.Invoke(leavesClip, new object[] { leaves, 0 }); }
                using (Stream s = typeof(SurfaceAudio).Assembly.GetManifestResourceStream("BelteVo.Quicksand.wav"))
                using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); byte[] quicksandBytes = m.ToArray(); float[] quicksand = new float[(quicksandBytes.Length - 44) / 2]; for (int i = 0; i < quicksand.Length; i++) quicksand[i] = BitConverter.ToInt16(quicksandBytes, 44 + i * 2) / 32768f; quicksandClip = (UnityEngine.Object)create.Invoke(null, new object[] { "MELVOLIN dry sinking sand", quicksand.Length, 1, BitConverter.ToInt32(quicksandBytes, 24), false }); if (!(bool)data.Invoke(quicksandClip, new object[] { quicksand, 0 })) throw new InvalidDataException("Audio da areia movedica nao carregou."); }
                // Looked up only after every clip exists, so a non-null oneShot means the whole
                // load finished.
                oneShot = sourceType.GetMethod("PlayOneShot", new[] { clipType, typeof(float) });
                volume = sourceType.GetProperty("volume");
                if (MelvolinPlugin.Log != null) MelvolinPlugin.Log.LogInfo("Sons de areia, bolha, folhas e areia movedica carregados.");
            }
            catch (Exception e) { if (sandClip != null) UnityEngine.Object.Destroy(sandClip); sandClip = null; MelvolinPlugin.Log.LogWarning("Som de areia indisponivel; superficies continuam ativas: " + e.Message); }
        }

        /// <summary>
        /// Returns before loading anything when the sand volume is zero or below; a playback error
        /// destroys the sand clip, so sand stays silent until Release.
        /// </summary>
        public static void PlaySand(GameObject owner)
        {
            if (MelvolinPlugin.SandSoundVolume <= 0f) return;
            if (!attempted) Load();
            if (sandClip == null || oneShot == null) return;
            try { Play(owner, sandClip, MelvolinPlugin.SandSoundVolume); }
            catch (Exception e) { if (sandClip != null) UnityEngine.Object.Destroy(sandClip); sandClip = null; MelvolinPlugin.Log.LogWarning("Som de areia desativado apos falha de reproducao: " + e.Message); }
        }
        /// <summary>
        /// Plays at a fixed loudness of 0.55 whatever the sand setting is, and drops the bubble
        /// clip after a playback error.
        /// </summary>
        public static void PlayBubble(GameObject owner)
        {
            if (!attempted) Load();
            if (bubbleClip == null || oneShot == null) return;
            try { Play(owner, bubbleClip, 0.55f); }
            catch (Exception e) { MelvolinPlugin.Log.LogWarning("Som da bolha: " + e.Message); UnityEngine.Object.Destroy(bubbleClip); bubbleClip = null; }
        }
        /// <summary>
        /// Plays at a fixed loudness of 0.10; a playback error is only logged and the clip is kept.
        /// </summary>
        public static void PlayLeaves(GameObject owner) { if (!attempted) Load(); if (leavesClip == null || oneShot == null) return; try { Play(owner, leavesClip, 0.10f); } catch (Exception e) { if (MelvolinPlugin.Log != null) MelvolinPlugin.Log.LogWarning("Som de folhas: " + e.Message); } }
        /// <summary>
        /// Loudness is 65 percent of the sand setting, clamped to 1: a setting of 1.0 gives 0.65,
        /// 2.0 gives 1.0, and 0 gives a silent one-shot.
        /// </summary>
        public static void PlayQuicksand(GameObject owner)
        {
            if (!attempted) Load();
            if (owner == null || quicksandClip == null || oneShot == null) return;
            try { Play(owner, quicksandClip, Mathf.Clamp01(MelvolinPlugin.SandSoundVolume * .65f)); }
            catch (Exception e) { if (MelvolinPlugin.Log != null) MelvolinPlugin.Log.LogWarning("Som de afundamento: " + e.Message); }
        }
        /// <summary>
        /// Reuses one child named _SandAudio per owner and adds it with an AudioSource on first
        /// use, so every surface sound on that owner shares one source.
        /// </summary>
        private static void Play(GameObject owner, UnityEngine.Object sound, float loudness)
        {
            Transform child = owner.transform.Find("_SandAudio");
            if (child == null) { GameObject voice = new GameObject("_SandAudio"); child = voice.transform; child.SetParent(owner.transform, false); voice.AddComponent(sourceType); }
            Component audio = child.GetComponent(sourceType);
            AudioManager audioManager = AudioManager.Get();
            // Scales by the game's effect and master volumes, or by 1 when no manager exists; for
            // example, sfx 0.8, master 0.5 and loudness 0.55 give a source volume of 0.22.
            float manager = audioManager == null ? 1f : audioManager.sfxVolume * audioManager.originalMasterVolume;
            volume.SetValue(audio, Mathf.Clamp01(manager * loudness), null);
            oneShot.Invoke(audio, new object[] { sound, 1f });
        }
        /// <summary>
        /// Destroys all four clips and clears attempted, so the next play call or QuicksandClip
        /// read reloads them; the reflected members stay cached.
        /// </summary>
        public static void Release() { if (quicksandClip != null) UnityEngine.Object.Destroy(quicksandClip); quicksandClip = null; if (leavesClip != null) UnityEngine.Object.Destroy(leavesClip); leavesClip = null; if (sandClip != null) UnityEngine.Object.Destroy(sandClip); if (bubbleClip != null) UnityEngine.Object.Destroy(bubbleClip); sandClip = null; attempted = false; bubbleClip = null; }
    }
}
