/*
 * Switches between two music sources with DOTween volume fades, tracking the current one in
 * currentMusic. MusicPlay(0) fades the current track back in, while 1 or 2 fades the other track
 * out and then fades the requested one in. MusicStop fades whichever sources are playing to zero
 * over two seconds and stops them, leaving currentMusic unchanged, so a later MusicPlay(0) resumes
 * the same track.
 */
using UnityEngine;
using DG.Tweening;

public class MusicControl : MonoBehaviour {

    public AudioSource MusicFile1;
    public AudioSource MusicFile2;
    public bool musicOn = true;
    public float fadeDuration = 4;
    public float volume = 0.5f;
    private int currentMusic = 1;

    /// <summary>
    /// Does nothing while musicOn is false or when a nonzero id is already current.
    /// </summary>
    public void MusicPlay(int id){
        if(musicOn){
            if(id==0){
                if(currentMusic==1){
                    // DOKill cancels a running fade, such as a pending fade-out and stop, before
                    // fading back up.
                    MusicFile1.DOKill();
                    if(!MusicFile1.isPlaying){
                        MusicFile1.Play();
                    }
                    MusicFile1.DOFade(volume, fadeDuration);
                } else if (currentMusic==2){
                    MusicFile2.DOKill();
                    if(!MusicFile2.isPlaying){
                        MusicFile2.Play();
                    }
                    MusicFile2.DOFade(volume, fadeDuration);
                }
            } else if (currentMusic!=id) {
                MusicFile1.DOKill();
                MusicFile2.DOKill();
                if(id==1){
                    if(MusicFile2.isPlaying){
                    MusicFile2.DOFade(0, fadeDuration).OnComplete(()=> {mStop(MusicFile2);});
                    // The delayed fade starts the clip through OnPlay when its delay ends, so the
                    // tracks play one after another.
                    MusicFile1.DOFade(volume, fadeDuration).SetDelay(fadeDuration).OnPlay(()=> {MusicFile1.Play();});
                    } else {
                    MusicFile1.DOFade(volume, fadeDuration);
                    MusicFile1.Play();
                    }
                }else if(id==2){
                    if(MusicFile1.isPlaying){
                    MusicFile1.DOFade(0, fadeDuration).OnComplete(()=> {mStop(MusicFile1);});
                    MusicFile2.DOFade(volume, fadeDuration).SetDelay(fadeDuration).OnPlay(()=> {MusicFile2.Play();});
                    } else {
                    MusicFile2.DOFade(volume, fadeDuration);
                    MusicFile2.Play();
                    }
                }
                currentMusic = id;
            }
        }
    }
    private void mStop (AudioSource music) {
        music.Stop();
    }
    public void MusicStop(){
        if(MusicFile1.isPlaying){
            MusicFile1.DOKill();
            MusicFile1.DOFade(0, 2f).OnComplete(()=> {mStop(MusicFile1);});
        }
        if(MusicFile2.isPlaying){
            MusicFile2.DOKill();
            MusicFile2.DOFade(0, 2f).OnComplete(()=> {mStop(MusicFile2);});
        }
    }
}
