// Stand-in for the game's terminal (global namespace): typed words become pages, a route page's
// CONFIRM pays and routes the ship, and each page's tokens are filled in before it is shown.
// Hooked methods are kept from inlining, so a patch is never bypassed.
using System;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// A page. buyRerouteToMoon: -1 = no route; -2 = a moon's route page, whose CONFIRM option leads to
/// its confirm page; 0 or more = a confirm page, which pays itemCost and routes to that level id.
/// </summary>
public class TerminalNode : ScriptableObject
{
    public string displayText;
    public int itemCost;
    public int buyRerouteToMoon = -1;
    public CompatibleNoun[] terminalOptions = new CompatibleNoun[0];
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public TerminalNode specialKeywordResult;
}

/// <summary>A word that the page it belongs to answers, such as CONFIRM or DENY.</summary>
public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class Terminal : NetworkBehaviour
{
    public TerminalNodesList terminalNodes;
    /// <summary>The moons of the MOONS page, in the order of its [planetTime] tokens.</summary>
    public SelectableLevel[] moonsCatalogueList = new SelectableLevel[0];
    public int groupCredits;
    public int startingCredits;
    public TerminalNode currentNode;
    /// <summary>What the screen shows.</summary>
    public string currentText = "";

    /// <summary>The host's credits come from the save when it holds them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        string save = GameNetworkManager.Instance.currentSaveFileName;
        groupCredits = ES3.Load("GroupCredits", save, startingCredits);
    }

    /// <summary>One typed line: the current page's own words first, then every keyword; three letters are enough.</summary>
    public void OnSubmit(string sentence)
    {
        string typed = sentence.Trim();
        TerminalNode node = null;
        foreach (CompatibleNoun option in currentNode?.terminalOptions ?? new CompatibleNoun[0])
            if (node == null && Matches(option.noun.word, typed)) node = option.result;
        foreach (TerminalKeyword keyword in terminalNodes.allKeywords)
            if (node == null && Matches(keyword.word, typed)) node = keyword.specialKeywordResult;
        if (node == null) currentText = "[There was no action supplied with the word.]\n";
        else if (node.buyRerouteToMoon >= 0) LoadNewNodeIfAffordable(node);
        else LoadNewNode(node);
    }

    static bool Matches(string word, string typed)
        => typed.Length >= 3 && word.StartsWith(typed, StringComparison.OrdinalIgnoreCase);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNode(TerminalNode node)
    {
        currentNode = node;
        currentText = TextPostProcess(node.displayText, node);
    }

    /// <summary>Refuses what the credits don't cover; a confirm page pays and routes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNodeIfAffordable(TerminalNode node)
    {
        if (node.itemCost > groupCredits)
        {
            currentNode = null;
            currentText = $"You could not afford this! You have {groupCredits} credits.\n";
            return;
        }
        if (node.buyRerouteToMoon >= 0)
            StartOfRound.Instance.ChangeLevelServerRpc(node.buyRerouteToMoon, groupCredits - node.itemCost);
        LoadNewNode(node);
    }

    /// <summary>Each [planetTime] gets the weather of the next moon of the catalogue; then the cost and the credits.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    string TextPostProcess(string modifiedDisplayText, TerminalNode node)
    {
        string text = modifiedDisplayText;
        foreach (SelectableLevel level in moonsCatalogueList)
        {
            int at = text.IndexOf("[planetTime]", StringComparison.Ordinal);
            if (at < 0) break;
            string weather = level.currentWeather == LevelWeatherType.None ? "" : $"({level.currentWeather})";
            text = text.Remove(at, "[planetTime]".Length).Insert(at, weather);
        }
        return text.Replace("[totalCost]", node.itemCost.ToString()).Replace("[playerCredits]", groupCredits.ToString());
    }
}
