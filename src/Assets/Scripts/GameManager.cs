/*
 * Loads the saved settings from PlayerPrefs in Start, shows them on the settings toggles, and
 * gives each toggle a handler that saves the new value and applies it to audio, shared static
 * flags, shadows, NodeNetwork or cloud saving. Each setting is cached as a 0/1 int, and most
 * handlers compare against that cache so the button sound plays only when the value really
 * changes. Start also loops a colour tween on the logo. The rate, social and share actions open an
 * external page or dialog and log an analytics event.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TapticPlugin;
using UnityEngine.Analytics;

public class GameManager : MonoBehaviour {

    public LevelsJSON LJ;
    public static bool dash = true;
    public static bool haptic = true;
    public Toggle MusicToggle;
    public Toggle SoundToggle;
    public Toggle BatteryToggle;
    public Toggle PressureToggle;
    public Toggle HapticToggle;
    public Toggle iCloudToggle;
    public Toggle ColorToggle;
    public NodeNetwork NodeNetwork;
    public AudioSource MusicFile, MusicFile2;
    public AudioSource SfxClick, SfxClack, Swoosh, Pop, Error, Swoop, Anchor, Actuator, PuzzleSolved, PlaySound, ButtonSound, BackSound, Success;
    /// <summary>
    /// Cached 0/1 copies of the saved settings. Start overwrites these defaults before it sets any
    /// toggle, so a change event raised by setting isOn finds the cache already equal to the new
    /// value and plays no click.
    /// </summary>
    private int MusicPref = 1, SoundPref = 1, PressurePref, BatteryPref, HapticPref = 1, iCloudPref = 1, ColorPref;
    public bool useShadows = true;
    public Image logo;
    public Color[] colorCycle;
    public MusicControl MC;
    public Sequence colorSequence;
    /// <summary>
    /// Reused for every social event: each caller overwrites its "method" key before sending. dictR
    /// is never filled, so the rate event carries no parameters.
    /// </summary>
    Dictionary<string, object> dict = new Dictionary<string, object>();
    Dictionary<string, object> dictR = new Dictionary<string, object>();

    public bool colorBlind;
    public Texture2D shareImage;

    void Start () {
        MusicPref = PlayerPrefs.GetInt("Music", 1);
        SoundPref = PlayerPrefs.GetInt("SFX", 1);
        BatteryPref = PlayerPrefs.GetInt("Battery", 0);
        PressurePref = PlayerPrefs.GetInt("Pressure", 0);
        HapticPref = PlayerPrefs.GetInt("Haptic", 1);
        iCloudPref = PlayerPrefs.GetInt("iCloud", 1);
        ColorPref = PlayerPrefs.GetInt("Color", 0);
        CloudOnce.Cloud.Initialize(iCloudPref == 1, true);
        if (Input.touchPressureSupported) {
            PressureToggle.interactable = true;
        } else {
            PressureToggle.interactable = false;
        }
        if (TapticManager.IsSupport()) {
            HapticToggle.interactable = true;
        } else {
            HapticToggle.interactable = false;
            // Only the cached value is forced off when the device lacks haptics, so the toggle
            // below shows off. The saved "Haptic" key is left unchanged.
            HapticPref = 0;
        }
        if (MusicPref == 1) {
            MusicToggle.isOn = true;
            MC.musicOn = true;
            MC.MusicPlay(0);
        } else {
            MusicToggle.isOn = false;
        }
        if (SoundPref == 1) {
            SoundToggle.isOn = true;
        } else {
            SoundToggle.isOn = false;
        }
        if (BatteryPref == 1) {
            BatteryToggle.isOn = true;
        } else {
            BatteryToggle.isOn = false;
        }
        if (PressurePref == 1) {
            PressureToggle.isOn = true;
        } else {
            PressureToggle.isOn = false;
        }
        if (HapticPref == 1) {
            HapticToggle.isOn = true;
        } else {
            HapticToggle.isOn = false;
        }
        if (iCloudPref == 1) {
            iCloudToggle.isOn = true;
        } else {
            iCloudToggle.isOn = false;
        }
        if (ColorPref == 1) {
            ColorToggle.isOn = true;
        } else {
            ColorToggle.isOn = false;
        }
        // SetLoops(-1) repeats the sequence forever. Each colour takes 5 seconds, so four colours
        // make a 20-second cycle.
        colorSequence = DOTween.Sequence();
        colorSequence.SetLoops(-1);

        for (int i = 0; i < colorCycle.Length; i++) {
            colorSequence.Append(logo.DOColor(colorCycle[i], 5.0f).SetEase(Ease.InOutSine));
        }
    }

    /// <summary>
    /// Saves the choice and starts or stops music through MusicControl. The click sound plays
    /// before stopping, so the turn-off click is still heard.
    /// </summary>
    public void Music(bool toggle) {
        if (toggle) {
            if (MusicPref == 0) {
                ButtonSound.Play();
            }
            PlayerPrefs.SetInt("Music", 1);
            MusicPref = 1;
            MC.musicOn = true;
            MC.MusicPlay(0);
        } else {
            if (MusicPref == 1) {
                ButtonSound.Play();
            }
            PlayerPrefs.SetInt("Music", 0);
            MusicPref = 0;
            MC.musicOn = false;
            MC.MusicStop();
        }
    }
    /// <summary>
    /// Effect sources are switched off through enabled, while the three UI sources are only muted.
    /// ButtonSound is unmuted first, so its confirmation click can play.
    /// </summary>
    public void Sound(bool toggle) {
        if (toggle) {
            PlayerPrefs.SetInt("SFX", 1);
            SfxClick.enabled = true;
            SfxClack.enabled = true;
            Pop.enabled = true;
            Swoosh.enabled = true;
            Error.enabled = true;
            Swoop.enabled = true;
            Anchor.enabled = true;
            Actuator.enabled = true;
            PuzzleSolved.enabled = true;
            Success.enabled = true;
            PlaySound.mute = false;
            ButtonSound.mute = false;
            BackSound.mute = false;
            ButtonSound.Play();
        } else {
            PlayerPrefs.SetInt("SFX", 0);
            SfxClick.enabled = false;
            SfxClack.enabled = false;
            Pop.enabled = false;
            Swoosh.enabled = false;
            Error.enabled = false;
            Swoop.enabled = false;
            Anchor.enabled = false;
            Actuator.enabled = false;
            PuzzleSolved.enabled = false;
            Success.enabled = false;
            PlaySound.mute = true;
            ButtonSound.mute = true;
            BackSound.mute = true;
        }
    }
    /// <summary>
    /// Turning this on passes true to NodeNetwork.LP and clears useShadows. Turning it off does the
    /// reverse.
    /// </summary>
    public void Battery(bool toggle) {
        if (toggle) {
            if (BatteryPref == 0) {
                ButtonSound.Play();
            }
            PlayerPrefs.SetInt("Battery", 1);
            NodeNetwork.LP(true);
            useShadows = false;
            BatteryPref = 1;
        } else {
            if (BatteryPref == 1) {
                ButtonSound.Play();
            }
            PlayerPrefs.SetInt("Battery", 0);
            NodeNetwork.LP(false);
            useShadows = true;
            BatteryPref = 0;
        }
    }
    /// <summary>
    /// The static dash flag is the opposite of this setting: pressure on means dash is false.
    /// </summary>
    public void Pressure(bool toggle) {
        if (toggle) {
            if (PressurePref == 0) {
                ButtonSound.Play();
            }
            PlayerPrefs.SetInt("Pressure", 1);
            dash = false;
            PressurePref = 1;
        } else {
            if (PressurePref == 1) {
                ButtonSound.Play();
            }
            PlayerPrefs.SetInt("Pressure", 0);
            dash = true;
            PressurePref = 0;
        }
    }
    public void Haptic(bool toggle) {
        if (toggle) {
            if (HapticPref == 0) {
                ButtonSound.Play();
            }
            PlayerPrefs.SetInt("Haptic", 1);
            haptic = true;
            HapticPref = 1;
        } else {
            if (HapticPref == 1) {
                ButtonSound.Play();
            }
            PlayerPrefs.SetInt("Haptic", 0);
            haptic = false;
            HapticPref = 0;
        }
    }
    /// <summary>
    /// Enabling also starts a sync right away, so cloud data is reconciled at once. Disabling only
    /// stops further cloud saves.
    /// </summary>
    public void iCloud(bool toggle) {
        if (toggle) {
            if (iCloudPref == 0) {
                ButtonSound.Play();
            }
            PlayerPrefs.SetInt("iCloud", 1);
            iCloudPref = 1;
            CloudOnce.Cloud.CloudSaveEnabled = true;
            CloudOnce.Cloud.Storage.Synchronize();
        } else {
            if (iCloudPref == 1) {
                ButtonSound.Play();
            }
            PlayerPrefs.SetInt("iCloud", 0);
            iCloudPref = 0;
            CloudOnce.Cloud.CloudSaveEnabled = false;
        }
    }
    public void Color(bool toggle) {
        if (toggle) {
            if (ColorPref == 0) {
                ButtonSound.Play();
            }
            PlayerPrefs.SetInt("Color", 1);
            colorBlind = true;
            ColorPref = 1;
        } else {
            if (ColorPref == 1) {
                ButtonSound.Play();
            }
            PlayerPrefs.SetInt("Color", 0);
            colorBlind = false;
            ColorPref = 0;
        }
    }

    public void Review() {
        Application.OpenURL("market://details?id=com.pelbetec.noded");
        Analytics.CustomEvent("rate", dictR);
    }

    public void Facebook() {
        Application.OpenURL("fb://profile/000000000000000");
        dict["method"] = "facebook";
        Analytics.CustomEvent("social", dict);
    }
    public void Twitter() {
        Application.OpenURL("https://twitter.com/PelbeTec");
        dict["method"] = "twitter";
        Analytics.CustomEvent("social", dict);
    }

    /// <summary>
    /// Sums a score over all puzzles. Each puzzle Name is parsed as a 1-based index into the
    /// progress array, and a non-numeric name makes int.Parse throw. Example: levels solved in 4
    /// and 10 moves give SolvedLevels 2 and Rating 250 + 100 = 350.
    /// </summary>
    public void MyShare() {
        float Rating = 0;
        int SolvedLevels = 0;
        for (int i = 0; i < LJ.puzzles.puzzle.Length; i++) {
            int progressIndex = int.Parse(LJ.puzzles.puzzle[i].Name) - 1;

            // The moves > 0 check keeps unsolved or zero-move entries out and avoids dividing by
            // zero.
            if (LJ.game.progress[progressIndex].solved && LJ.game.progress[progressIndex].moves > 0) {
                SolvedLevels++;
                Rating += 1000f / LJ.game.progress[progressIndex].moves;
            }
        }

        byte[] result = shareImage.EncodeToPNG();

        // The localized "Share" format gets, in order, the solved count, the rating rounded to a
        // whole number, and the hashtag text.
        Share.OpenShareDialog("noded", string.Format(Lean.Localization.LeanLocalization.GetTranslationText("Share"), SolvedLevels, System.Convert.ToInt64(Rating), "#noded #minimal #puzzle #puzzlegame http://smarturl.it/noded"), null);
        dict["method"] = "share";
        Analytics.CustomEvent("social", dict);
    }
}
