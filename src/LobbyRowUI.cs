/*
 * Shows one lobby in the browser: its name, a current/max count such as 2/4, and a join button
 * that calls onJoin; each Bind adds one more listener to that button.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Riptide.Demos.Steam.PlayerHosted
{
    public class LobbyRowUI : MonoBehaviour
    {
        [SerializeField] private TMP_Text nameText;
        [SerializeField] private TMP_Text playersText;
        [SerializeField] private Button joinButton;

        public void Bind(string lobbyName, string cur, string max, Action onJoin)
        {
            nameText.text = lobbyName;
            playersText.text = $"{cur}/{max}";
            joinButton.onClick.AddListener(() => onJoin());
        }
    }
}
