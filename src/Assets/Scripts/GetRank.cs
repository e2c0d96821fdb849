/*
 * Shows the signed-in player's rank on the main leaderboard. While enabled it listens for sign-in
 * changes. On a real sign-in it builds a leaderboard filtered to the player's ID, once, then
 * refreshes. Refresh waits 1.5 seconds before loading scores, and the load callback shows text
 * only for ranks 1 to 100. Returning from pause also refreshes.
 */
using UnityEngine;
using UnityEngine.SocialPlatforms;
using UnityEngine.UI;
using DG.Tweening;



public class GetRank : MonoBehaviour {

    ILeaderboard highScoresBoard;
    public Text RankText;

    void OnEnable() {
        CloudOnce.Cloud.OnSignedInChanged += OnSignedInChanged;
    }
    void OnDisable() {
        CloudOnce.Cloud.OnSignedInChanged -= OnSignedInChanged;
    }

    void OnSignedInChanged(bool signedIn) {
        if (signedIn && CloudOnce.Cloud.ServiceName != "Test Cloud Provider") {
            // The leaderboard is created once. If PlayerID is empty it stays null, and Refresh
            // then hides the text.
            if (highScoresBoard == null && !string.IsNullOrEmpty(CloudOnce.Cloud.PlayerID)) {
                var userFilter = new string[] { CloudOnce.Cloud.PlayerID };

                highScoresBoard = Social.CreateLeaderboard();
                highScoresBoard.id = CloudOnce.Leaderboards.main.ID;
                highScoresBoard.SetUserFilter(userFilter);
            }
            Refresh();
        } else {
            RankText.gameObject.SetActive(false);
        }
    }

    public void Refresh()
    {
        // The text is hidden right away when refresh cannot run, but shown only later by the
        // delayed load callback.
        if (CloudOnce.Cloud.IsSignedIn && highScoresBoard != null && CloudOnce.Cloud.ServiceName != "Test Cloud Provider") {
            DOVirtual.DelayedCall(1.5f, () => {
                highScoresBoard.LoadScores(onLeaderboardLoadComplete);
            });
            
        } else {
            RankText.gameObject.SetActive(false);
        }
    }
    void onLeaderboardLoadComplete(bool success) {
        if (success) {
            // Ranks 1 to 10 wrap the rank text in the congratulation message, and ranks 11 to 100
            // show the plain rank text. Rank 7 gets both, rank 42 only the rank, and 150 or 0
            // hides the text.
            if (highScoresBoard.localUserScore.rank < 11 && highScoresBoard.localUserScore.rank > 0)
            {
                RankText.text = string.Format(Lean.Localization.LeanLocalization.GetTranslationText("Cong"), string.Format(Lean.Localization.LeanLocalization.GetTranslationText("Rank"), highScoresBoard.localUserScore.rank.ToString()));
                RankText.gameObject.SetActive(true);
                
            }
            else if (highScoresBoard.localUserScore.rank < 101 && highScoresBoard.localUserScore.rank > 0)
            {
                RankText.text = string.Format(Lean.Localization.LeanLocalization.GetTranslationText("Rank"), highScoresBoard.localUserScore.rank.ToString());
                RankText.gameObject.SetActive(true);
            }
            else
            {
                RankText.gameObject.SetActive(false);
            }
        }
        else
        {
            RankText.gameObject.SetActive(false);
        }
    }

    void OnApplicationPause(bool status)
    {
        // A false status means the app is resuming, so the rank is reloaded.
        if (!status)
        {
            Refresh();
        }
    }

}
