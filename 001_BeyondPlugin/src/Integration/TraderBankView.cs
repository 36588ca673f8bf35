/*
 * Adds a wooden panel to the trader store with a bank balance, a status line and four buttons that
 * pass a transfer kind and coin amount to the constructor's callback. Open builds the panel once
 * and reuses it. Update refreshes the text and button availability from the trial state and
 * re-runs Layout on every call. Close only hides the panel, while Dispose also destroys it.
 */
using System; using Beyond.Plugin.Runtime;
using Jotunn.Managers; using Text=UnityEngine.UI.Text; using Button=UnityEngine.UI.Button; using UnityEngine;
namespace Beyond.Plugin.Integration;
internal sealed class TraderBankView : IDisposable
{
    /// <summary>
    /// _languageRevision starts at -1 so the first Update always rewrites the button labels.
    /// </summary>
    readonly Action<string,int> _transfer; GameObject?_panel; Text?_balance,_status;StoreGui?_store;RectTransform?_dock;int _languageRevision=-1;
    readonly Button[]_buttons=new Button[4];
    public TraderBankView(Action<string,int> transfer)=>_transfer=transfer;
    public void Open(StoreGui store)
    {
        var manager=GUIManager.Instance;_store=store;if(_panel==null){var pivot=new Vector2(.5f,0);_panel=manager.CreateWoodpanel(store.m_rootPanel.transform,pivot,pivot,Vector2.zero,400,204,false);_panel.name="Beyond bank controls";_panel.GetComponent<RectTransform>().pivot=new Vector2(.5f,1);
        _balance=manager.CreateText("",_panel.transform,new Vector2(.5f,1),new Vector2(.5f,1),new Vector2(0,-120),manager.AveriaSerifBold,23,manager.ValheimOrange,true,Color.black,376,34,false).GetComponent<Text>();
        // The button index sets both values. Even indices move 500 coins and odd ones 2000.
        // Indices 0 and 1 deposit and 2 and 3 withdraw, which puts deposits on the top row,
        // withdrawals below, and 500 on the left.
        _balance.alignment=TextAnchor.MiddleCenter;_balance.raycastTarget=false;for(int index=0;index<_buttons.Length;index++){int amount=index%2==0?500:2000;string kind=index<2?"bankdeposit":"bankwithdraw";
            _buttons[index]=manager.CreateButton(index<2?L.Format("Deposit {0}",amount):L.Format("Withdraw {0}",amount),_panel.transform,new Vector2(.5f,1),new Vector2(.5f,1),new Vector2(index%2==0?-95:95,index<2?-28:-74),178,40).GetComponent<Button>();
            manager.ApplyButtonStyle(_buttons[index],17);MenuPressSound.Install(_buttons[index]);var label=_buttons[index].GetComponentInChildren<Text>();label.resizeTextForBestFit=true;label.resizeTextMinSize=14;label.resizeTextMaxSize=17;label.rectTransform.offsetMin=new Vector2(8,0);label.rectTransform.offsetMax=new Vector2(-8,0);
            // kind and amount are declared inside the loop, so each listener captures its own
            // values.
            _buttons[index].onClick.AddListener(()=>_transfer(kind,amount));}
        _status=manager.CreateText("",_panel.transform,new Vector2(.5f,1),new Vector2(.5f,1),new Vector2(0,-165),manager.AveriaSerifBold,17,Color.white,true,Color.black,376,60,false).GetComponent<Text>();_status.alignment=TextAnchor.MiddleCenter;_status.raycastTarget=false;}
        _panel.SetActive(true);Layout();
    }
    public void Update(Plugin.Runtime.TrialState state){if(_panel==null||!_panel.activeSelf||_balance==null)return;Layout();
        if(_languageRevision!=L.Revision){_languageRevision=L.Revision;for(int index=0;index<_buttons.Length;index++){int amount=index%2==0?500:2000;_buttons[index].GetComponentInChildren<Text>().text=index<2?L.Format("Deposit {0}",amount):L.Format("Withdraw {0}",amount);}}
        // A pending transaction, pending commerce, a blocked bank or an unready character makes
        // the view busy, which disables every button.
        _balance.text=L.Format("Bank: {0:N0} coins",state.bankBalance);bool busy=state.bankTransaction.Length>0||state.commercePending||state.bankBlocked||!state.characterReady;
        _status.text=state.bankBlocked?L.Text("Coin operation needs recovery.\nSaved inventory evidence retained.\nNo charges or items will be replayed."):!state.characterReady?L.Text("Loading this character's bank…"):busy?L.Text("Coin operation pending. Please wait.\nIf stuck after reconnecting, keep the\ncharacter save and recovery evidence."):L.Text("(Purchases spend bank first.\nTransfers import/export carried coins.)");
        if(!busy)BeyondInfoStyle.Apply(_status);else{_status.fontStyle=FontStyle.Normal;_status.fontSize=17;_status.color=Color.white;}
        int carried=Player.m_localPlayer==null?0:PovAdapter.Coins(Player.m_localPlayer);
        // Deposits are checked against carried coins and withdrawals against the bank balance.
        // With 1200 carried, Deposit 500 stays enabled and Deposit 2000 is disabled.
        for(int index=0;index<_buttons.Length;index++)_buttons[index].interactable=!busy&&!((index<2?carried:state.bankBalance)<(index%2==0?500:2000));
    }
    public void Dock(RectTransform dock){_dock=dock;if(_panel!=null)_panel.transform.SetParent(dock,false);Layout();}
    void Layout(){if(_store==null||_panel==null)return;
        var coin=_store.m_coinText.rectTransform;var list=_store.m_listRoot;var parent=_panel.transform.parent;
        // Points are converted into the panel parent's space so positions stay right after Dock
        // reparents the panel. listBottom.x is the list's left edge.
        var top=parent.InverseTransformPoint(coin.TransformPoint(new Vector3(coin.rect.center.x,coin.rect.yMin,0)));
        var listBottom=parent.InverseTransformPoint(list.TransformPoint(new Vector3(list.rect.xMin,0,0)));
        var listRight=parent.InverseTransformPoint(list.TransformPoint(new Vector3(list.rect.xMax,0,0)));
        // Undocked, the panel matches the list width, at least 300, and sits 12 units below the
        // coin text. Docked, it takes the dock's width and is centred at minus half of it.
        float width=_dock!=null?_dock.rect.width:Mathf.Max(300,listRight.x-listBottom.x);var rect=_panel.GetComponent<RectTransform>();
        var centre=_dock!=null?new Vector3(-width*.5f,0,0):new Vector3((listBottom.x+listRight.x)*.5f,top.y-12,0);
        // Returning early when nothing changed avoids rewriting every rect on each Update.
        if(rect.sizeDelta==new Vector2(width,204)&&rect.localPosition==centre)return;
        rect.sizeDelta=new Vector2(width,204);rect.localPosition=centre;
        // Buttons form two columns. At width 400, each is (400-44)/2 = 178 wide at x = ±(400-20)/4
        // = ±95, the same values used when the panel is built.
        for(int index=0;index<_buttons.Length;index++){var button=_buttons[index].GetComponent<RectTransform>();button.sizeDelta=new Vector2((width-44)*.5f,40);button.anchoredPosition=new Vector2((index%2==0?-1:1)*(width-20)*.25f,index<2?-28:-74);}
        if(_balance!=null)_balance.rectTransform.sizeDelta=new Vector2(width-24,34);if(_status!=null)_status.rectTransform.sizeDelta=new Vector2(width-24,60);
    }
    public void Close(){if(_panel!=null)_panel.SetActive(false);}
    public void Dispose(){Close();if(_panel!=null)UnityEngine.Object.Destroy(_panel);_store=null;}
}
