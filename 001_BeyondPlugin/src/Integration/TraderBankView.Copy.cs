/*
 * Builds and maintains a bank panel inside the trader's store window, with four buttons that
 * deposit or withdraw 500 or 2000 coins through the transfer callback, plus a balance line and a
 * status line. Open builds the panel once and reuses it after that. Update is called repeatedly
 * with the current trial state to refresh text and button availability. Layout places the panel
 * under the store's coin text across the item list, or across a dock set through Dock.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.GUI;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.UI;
using Beyond.Plugin.Runtime;

namespace Beyond.Plugin.Integration;
internal sealed class TraderBankView : IDisposable {
  /// <summary>
  /// Button order: indices 0 and 1 deposit, 2 and 3 withdraw; even indices move 500 coins, odd ones
  /// 2000.
  /// </summary>
  readonly Action<string, int> _transfer; GameObject _panel; Text _balance, _status; StoreGui _store; RectTransform _dock; readonly Button[] _buttons = new Button[4];
  /// <summary>
  /// Starts at -1 so the first Update normally rewrites the button labels.
  /// </summary>
  int _languageRevision = -1;
  public TraderBankView(Action<string,int> transfer) { _transfer = transfer; }

  public void Open(StoreGui store) {
    var gui = GUIManager.Instance; _store = store;
    // Later Open calls only reactivate the existing panel and lay it out again.
    if (_panel == null) {
      var parentPosition = new Vector2(0.5f, 0f);
      _panel = gui.CreateWoodpanel(store.m_rootPanel.transform, parentPosition, parentPosition, Vector2.zero, 400, 204);
      _panel.name = "Beyond bank controls"; _panel.GetComponent<RectTransform>().pivot = new Vector2(.5f,1f);
      _balance = gui.CreateText("", _panel.transform, new Vector2(.5f,1), new Vector2(.5f,1), new Vector2(0,-120), gui.AveriaSerifBold, 23, gui.ValheimOrange, true, Color.black, 376, 34).GetComponent<Text>();
      _balance.alignment = TextAnchor.MiddleCenter; _balance.raycastTarget = false;
      for (var i=0;i<4;i++) {
        var amount = i % 2 == 0 ? 500 : 2000;
        var kind = i < 2 ? "bankdeposit" : "bankwithdraw";
        _buttons[i] = gui.CreateButton(i < 2 ? L.Format("Deposit {0}", amount) : L.Format("Withdraw {0}", amount), _panel.transform, new Vector2(.5f,1), new Vector2(.5f,1), new Vector2(i % 2 == 0 ? -95 : 95, i < 2 ? -28 : -74), 178, 40).GetComponent<Button>();
        gui.ApplyButtonStyle(_buttons[i], 17); MenuPressSound.Install(_buttons[i]);
        var label = _buttons[i].GetComponentInChildren<Text>();
        label.resizeTextForBestFit = true; label.resizeTextMinSize = 14; label.resizeTextMaxSize = 17;
        label.rectTransform.offsetMin = new Vector2(8, 0); label.rectTransform.offsetMax = new Vector2(-8, 0);
        // kind and amount are declared inside the loop, so each listener captures its own pair;
        // for example, i=3 sends ("bankwithdraw", 2000).
        _buttons[i].onClick.AddListener(() => _transfer(kind, amount));
      }
      _status = gui.CreateText("", _panel.transform, new Vector2(.5f,1), new Vector2(.5f,1), new Vector2(0,-165), gui.AveriaSerifBold, 17, Color.white, true, Color.black, 376, 60).GetComponent<Text>();
      _status.alignment = TextAnchor.MiddleCenter; _status.raycastTarget = false;
    }
    _panel.SetActive(true); Layout();
  }
  public void Update(TrialState state) {
    // Does nothing before Open has run or while the panel is hidden.
    if (_panel == null || !_panel.activeSelf || _balance == null) return;
    Layout();
    if (_languageRevision != L.Revision) {
      _languageRevision = L.Revision;
      for (var i=0;i<_buttons.Length;i++) {
        var amount = i % 2 == 0 ? 500 : 2000;
        _buttons[i].GetComponentInChildren<Text>().text = i < 2 ? L.Format("Deposit {0}", amount) : L.Format("Withdraw {0}", amount);
      }
    }
    _balance.text = L.Format("Bank: {0:N0} coins", state.bankBalance);
    var busy = state.bankTransaction.Length > 0 || state.commercePending || state.bankBlocked || !state.characterReady;
    // Messages are chosen in priority order: blocked, then character not ready, then busy, then
    // the idle hint.
    _status.text = state.bankBlocked ? L.Text("Coin operation needs recovery.\nSaved inventory evidence retained.\nNo charges or items will be replayed.") : !state.characterReady ? L.Text("Loading this character's bank…") : busy ? L.Text("Coin operation pending. Please wait.\nIf stuck after reconnecting, keep the\ncharacter save and recovery evidence.") : L.Text("(Purchases spend bank first.\nTransfers import/export carried coins.)");
    if (!busy) BeyondInfoStyle.Apply(_status);
    else { _status.fontStyle = FontStyle.Normal; _status.fontSize = 17; _status.color = Color.white; }
    var inventory = Player.m_localPlayer == null ? 0 : PovAdapter.Coins(Player.m_localPlayer);
    // Deposit buttons check the coins the player is carrying, and withdraw buttons check the bank
    // balance. With 1200 carried coins, Deposit 500 is enabled and Deposit 2000 is disabled.
    for (var i=0;i<_buttons.Length;i++) _buttons[i].interactable = !busy && (i < 2 ? inventory : state.bankBalance) >= (i % 2 == 0 ? 500 : 2000);
  }
  /// <summary>
  /// Passing false keeps the panel's local values unchanged, and Layout then sizes the panel to the
  /// dock.
  /// </summary>
  public void Dock(RectTransform dock) { _dock = dock; if (_panel != null) _panel.transform.SetParent(dock, false); Layout(); }
  void Layout() {
    if (_store == null || _panel == null) return;
    var coins = _store.m_coinText.rectTransform; var list = _store.m_listRoot;
    var parent = _panel.transform.parent;
    // Converts the bottom-centre of the coin text into the panel parent's space, so the panel's
    // top edge (pivot y=1) sits 12 units below it.
    var coinPosition = parent.InverseTransformPoint(coins.TransformPoint(new Vector3(coins.rect.center.x, coins.rect.yMin, 0f)));
    var leftPoint = parent.InverseTransformPoint(list.TransformPoint(new Vector3(list.rect.xMin, 0f, 0f)));
    var rightPoint = parent.InverseTransformPoint(list.TransformPoint(new Vector3(list.rect.xMax, 0f, 0f)));
    var width = _dock != null ? _dock.rect.width : Mathf.Max(300f, rightPoint.x - leftPoint.x);
    var rect = _panel.GetComponent<RectTransform>();
    var localPosition = _dock != null ? new Vector3(-width * .5f, 0, 0) : new Vector3((leftPoint.x + rightPoint.x) * .5f, coinPosition.y - 12, 0);
    // Returns early when nothing has moved, so frequent Update calls don't rewrite every rect.
    if (rect.sizeDelta == new Vector2(width,204) && rect.localPosition == localPosition) return;
    rect.sizeDelta = new Vector2(width, 204); rect.localPosition = localPosition;
    // With width 400, each button is 178 wide at x = ±95, which matches the sizes set when the
    // panel is first built.
    for (var i=0;i<_buttons.Length;i++) { var r=_buttons[i].GetComponent<RectTransform>(); r.sizeDelta=new Vector2((width-44)*.5f,40); r.anchoredPosition=new Vector2((i%2==0?-1:1)*(width-20)*.25f,i<2?-28:-74); }
    _balance.rectTransform.sizeDelta=new Vector2(width-24,34); _status.rectTransform.sizeDelta=new Vector2(width-24,60);
  }
  public void Close() { if (_panel != null) _panel.SetActive(false); }
  public void Dispose() { Close(); if (_panel != null) UnityEngine.Object.Destroy(_panel); _store = null; }
}
