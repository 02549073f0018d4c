// Stand-in for the game's own classes: the ship terminal, its nodes and keywords.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
    // A node with an unlockable id is the BUY confirmation prompt for that ship unlockable.
    public int shipUnlockableID = -1;
    public int itemCost;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public CompatibleNoun[] compatibleNouns;
    // Node shown when the word is typed on its own.
    public TerminalNode specialKeywordResult;
}

[Serializable]
public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

// The player types a line; the terminal turns it into a node, shows the node's text and, after a
// BUY prompt for an unlockable, handles CONFIRM / DENY.
public class Terminal : NetworkBehaviour
{
    public int groupCredits = 60;
    public int numberOfItemsInDropship;
    public TMP_InputField screenText;
    public int textAdded;
    public TerminalNodesList terminalNodes;
    TerminalNode pendingPurchase;

    void Awake()
    {
        if (screenText == null) screenText = gameObject.AddComponent<TMP_InputField>();
        if (terminalNodes == null)
        {
            terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
            terminalNodes.allKeywords = new[]
            {
                Keyword("buy", null),
                Keyword("storage", Node("Objects in storage:\n[storedUnlockablesList]\n\nType the name of an object to take it out of storage.\n")),
            };
        }
    }

    // The server reads the crew's credits from the save slot.
    void Start()
    {
        string slot = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
        if (IsServer && !string.IsNullOrEmpty(slot) && ES3.KeyExists("GroupCredits", slot)) groupCredits = ES3.Load<int>("GroupCredits", slot);
        NetworkManager net = NetworkManager.Singleton;
        if (net != null && net.IsListening && !net.IsServer)
            net.CustomMessagingManager.RegisterNamedMessageHandler(CreditsMessage, (sender, reader) =>
            {
                reader.ReadValueSafe(out groupCredits);
                reader.ReadValueSafe(out numberOfItemsInDropship);
            });
    }

    // The game's client RPC that gives every guest the host's balance, carried here as a named message.
    const string CreditsMessage = "Terminal.SyncGroupCreditsClientRpc";

    static TerminalKeyword Keyword(string word, TerminalNode result)
    {
        var k = ScriptableObject.CreateInstance<TerminalKeyword>();
        k.word = word; k.compatibleNouns = new CompatibleNoun[0]; k.specialKeywordResult = result;
        return k;
    }

    static TerminalNode Node(string text)
    {
        var n = ScriptableObject.CreateInstance<TerminalNode>();
        n.displayText = text; n.clearPreviousText = true;
        return n;
    }

    // Host-program entry: type one line and press Enter. Returns the text the terminal shows.
    public string SubmitText(string typed)
    {
        screenText.text += typed;
        textAdded = typed.Length;
        TerminalNode node = ParsePlayerSentence();
        if (node == null) node = Node("[There was no action supplied with the word.]\n\n");
        // The next line answers this node's BUY prompt (CONFIRM / DENY), whoever produced the node.
        pendingPurchase = node.shipUnlockableID >= 0 ? node : null;
        string shown = TextPostProcess(node.displayText ?? string.Empty, node);
        screenText.text = (node.clearPreviousText ? string.Empty : screenText.text + "\n") + shown + "\n>";
        textAdded = 0;
        return shown;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        string text = screenText.text ?? string.Empty;
        string typed = textAdded > 0 && textAdded <= text.Length ? text.Substring(text.Length - textAdded) : string.Empty;
        string[] words = typed.Trim().ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        TerminalNode pending = pendingPurchase;
        if (words.Length == 0) return null;

        if (pending != null && Matches("confirm", words[0])) return Purchase(pending);
        if (pending != null && Matches("deny", words[0])) return Node("Cancelled order.\n\n");

        TerminalKeyword first = FindKeyword(words[0]);
        TerminalKeyword buy = terminalNodes.allKeywords.FirstOrDefault(k => k != null && k.word == "buy");
        TerminalNode result = null;
        if (first != null && first.compatibleNouns != null && first.compatibleNouns.Length > 0 && words.Length > 1)
            result = FindNoun(first, words[1]);
        else if (first != null && first.specialKeywordResult != null)
            result = first.specialKeywordResult;
        else if (buy != null)
            result = FindNoun(buy, words[0]);
        return result;
    }

    static bool Matches(string word, string typed) => typed.Length >= 1 && word.StartsWith(typed, StringComparison.Ordinal);

    TerminalKeyword FindKeyword(string typed)
    {
        TerminalKeyword exact = terminalNodes.allKeywords.FirstOrDefault(k => k != null && k.word == typed);
        if (exact != null || typed.Length < 3) return exact;
        return terminalNodes.allKeywords.FirstOrDefault(k => k != null && k.word != null && k.word.StartsWith(typed, StringComparison.Ordinal));
    }

    static TerminalNode FindNoun(TerminalKeyword verb, string typed)
    {
        if (verb.compatibleNouns == null) return null;
        CompatibleNoun n = verb.compatibleNouns.FirstOrDefault(c => c?.noun != null && c.noun.word == typed)
            ?? (typed.Length >= 3 ? verb.compatibleNouns.FirstOrDefault(c => c?.noun?.word != null && c.noun.word.StartsWith(typed, StringComparison.Ordinal)) : null);
        return n?.result;
    }

    TerminalNode Purchase(TerminalNode prompt)
    {
        StartOfRound round = StartOfRound.Instance;
        int id = prompt.shipUnlockableID;
        if (round == null || id >= round.unlockablesList.unlockables.Count) return Node("The ship is not ready.\n\n");
        UnlockableItem u = round.unlockablesList.unlockables[id];
        if (u.hasBeenUnlockedByPlayer || u.alreadyUnlocked) return Node("You already have this item.\n\n");
        if (groupCredits < prompt.itemCost) return Node("You could not afford these items!\nYour balance is $" + groupCredits + ".\n\n");
        groupCredits -= prompt.itemCost;
        SyncGroupCreditsServerRpc(groupCredits, numberOfItemsInDropship);
        round.UnlockShipObject(id);
        return Node("Ordered the " + u.unlockableName + "! Your new balance is $" + groupCredits + ".\n\n");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string TextPostProcess(string modifiedDisplayText, TerminalNode node)
    {
        if (modifiedDisplayText.Contains("[storedUnlockablesList]"))
        {
            StartOfRound round = StartOfRound.Instance;
            var stored = round == null ? Enumerable.Empty<UnlockableItem>() : round.unlockablesList.unlockables.Where(u => u != null && u.inStorage);
            string list = string.Join("\n", stored.Select(u => u.unlockableName));
            modifiedDisplayText = modifiedDisplayText.Replace("[storedUnlockablesList]", list.Length > 0 ? list : "[No items stored. While moving an object with B, press X to store it.]");
        }
        return modifiedDisplayText.Replace("[playerCredits]", "$" + groupCredits);
    }

    /// <summary>
    /// In this stub, a guest that calls this only changes its own balance, because the send below
    /// happens only on the host. A Unity Netcode method marked ServerRpc would carry a guest's call
    /// to the host.
    /// </summary>
    public void SyncGroupCreditsServerRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
        NetworkManager net = NetworkManager.Singleton;
        if (net == null || !net.IsListening || !net.IsServer) return;
        var writer = new FastBufferWriter(8, Unity.Collections.Allocator.Temp);
        writer.WriteValueSafe(newGroupCredits);
        writer.WriteValueSafe(numItemsInShip);
        foreach (ulong client in net.ConnectedClientsIds)
            if (client != NetworkManager.ServerClientId) net.CustomMessagingManager.SendNamedMessage(CreditsMessage, client, writer);
    }
}
