/*
 * Swaps water-like sounds for the quicksand clip at 30% volume. This covers both AudioManager
 * sound entries and any scene AudioSource matched by clip or object name. Originals are kept in a
 * dictionary keyed by source, so repeated Refresh calls never replace a source twice. Dispose puts
 * back only what still holds the replacement and then forgets everything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelteVo {
public sealed class DesertAudio : IDisposable {
    private sealed class Saved {
        public AudioSource Source;public AudioClip Clip;public AudioManager Manager;
        public int SoundIndex;public AudioClip SoundClip;public float Volume,SoundVolume;
        public bool Playing;
    }
    private readonly Dictionary<AudioSource,Saved> saved=new Dictionary<AudioSource,Saved>();
    private AudioClip replacement;
    /// <summary>
    /// Names with "bubble" or "melvolin" are excluded before the water checks, so the mod's own and
    /// bubble sounds are never replaced.
    /// </summary>
    public static bool IsWater(string name) {
        if(string.IsNullOrEmpty(name))return false;name=name.ToLowerInvariant();
        if(name.Contains("bubble")||name.Contains("melvolin"))return false;
        return name.Contains("water")||name.Contains("ocean")||name.Contains("splash")||name.StartsWith("waves")||name.StartsWith("wave_")||name=="sea";
    }
    public void Refresh() {
        // With no quicksand clip available, nothing is replaced.
        if(replacement==null)replacement=SurfaceAudio.QuicksandClip as AudioClip;if(replacement==null)return;
        AudioManager manager=AudioManager.Get();
        if(manager!=null&&manager.sounds!=null)for(int i=0;i<manager.sounds.Length;i++){Sound item=manager.sounds[i];if(item.source==null)continue;if(IsWater(item.name)||(item.clip!=null&&IsWater(item.clip.name)))Replace(item.source,manager,i);}
        foreach(AudioSource source in UnityEngine.Object.FindObjectsOfType<AudioSource>()){if(source==null||saved.ContainsKey(source)||source.clip==null)continue;if(IsWater(source.clip.name)||IsWater(source.gameObject.name))Replace(source,null,-1);}
    }
    private void Replace(AudioSource source,AudioManager manager,int index) {
        if(saved.ContainsKey(source))return;
        // Everything is captured before any change; a manager-less source stores index -1 and no
        // sound entry.
        Saved s=new Saved{Source=source,Clip=source.clip,Volume=source.volume,Playing=source.isPlaying,Manager=manager,SoundIndex=index,SoundClip=manager==null?null:manager.sounds[index].clip,SoundVolume=manager==null?0:manager.sounds[index].volume};
        saved.Add(source,s);if(s.Playing)source.Stop();
        // Volume drops to 30%, e.g. 0.5 becomes 0.15; the manager entry is scaled the same way.
        source.clip=replacement;source.volume=s.Volume*0.3f;
        if(manager!=null){Sound item=manager.sounds[index];item.clip=replacement;item.volume=s.SoundVolume*0.3f;manager.sounds[index]=item;}
        if(s.Playing)source.Play();
    }
    public void Dispose() {
        foreach(Saved s in saved.Values){
            // A manager entry is restored only if its index is still in range and it still holds
            // the replacement clip.
            if(s.Manager!=null&&s.Manager.sounds!=null&&s.SoundIndex>=0&&s.SoundIndex<s.Manager.sounds.Length){Sound item=s.Manager.sounds[s.SoundIndex];if(item.clip==replacement){item.clip=s.SoundClip;item.volume=s.SoundVolume;s.Manager.sounds[s.SoundIndex]=item;}}
            if(s.Source==null||s.Source.clip!=replacement)continue;
            // Playback restarts only for a looping source that was playing and has an original
            // clip.
            bool play=s.Source.isPlaying;s.Source.Stop();s.Source.clip=s.Clip;s.Source.volume=s.Volume;if(play&&s.Source.loop&&s.Clip!=null)s.Source.Play();
        }
        saved.Clear();replacement=null;
    }
}
}
