using System;
using System.Linq;
using System.Text;
using UnityEngine;

namespace JujutsuCompany
{
    /// <summary>
    /// Terminal words: TECHNIQUES lists what is for sale, AWAKEN [technique] buys one and REROLL
    /// rolls the grade again. Buying and rerolling are requests to the host, which answers with a
    /// notice.
    /// </summary>
    public static class TerminalCommands
    {
        const string OtherLines =
            ">TECHNIQUES\nTo see the cursed techniques, their prices and owners.\n\n" +
            ">AWAKEN [technique]\nTo buy a cursed technique.\n\n" +
            ">REROLL\nTo reroll your cursed energy grade.\n\n";

        /// <summary>Lists the commands on the Other page, once however often the terminal starts.</summary>
        public static void AddToOtherCommands(Terminal terminal)
        {
            var other = terminal.terminalNodes?.allKeywords?.FirstOrDefault(k => k != null && k.word == "other")?.specialKeywordResult;
            if (other != null && !other.displayText.Contains(OtherLines))
                other.displayText = other.displayText.TrimEnd('\n') + "\n\n" + OtherLines;
        }

        /// <summary>The answer to one of our words, or null so the game parses the sentence.</summary>
        public static TerminalNode Handle(Terminal terminal, string sentence)
        {
            string[] words = sentence.Trim().ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return null;
            switch (words[0])
            {
                case "techniques":
                    return Node(List());
                case "awaken":
                {
                    Technique t = words.Length > 1 ? JJK.Parse(words[1]) : Technique.None;
                    if (t == Technique.None)
                        return Node("Name a technique to awaken, e.g. AWAKEN LIMITLESS. Type TECHNIQUES to see them.\n\n");
                    Net.ToServer(SOp.Buy, w => w.Write((byte)t));
                    return Node($"Awakening {JJK.Pretty(t).ToUpper()} for ${JJK.Price(t)}...\n\n");
                }
                case "reroll":
                    Net.ToServer(SOp.Reroll);
                    return Node($"Rerolling your cursed energy for ${Cfg.RerollCost.Value}...\n\n");
            }
            return null;
        }

        static string List()
        {
            var sb = new StringBuilder("CURSED TECHNIQUES\n\n");
            foreach (Technique t in JJK.All)
            {
                string owner = JJK.Owners.TryGetValue(t, out var rec) ? "owned by " + rec.Name : "available";
                sb.Append($"* {JJK.Pretty(t)}  //  ${JJK.Price(t)}  //  {owner}\n");
            }
            Technique mine = JJK.TechniqueOf(JJK.Local);
            sb.Append(mine == Technique.None
                ? "\nYou have no technique. Type AWAKEN [technique] to buy one.\n\n"
                : $"\nYours: {JJK.Pretty(mine)} ({JJK.Pretty(JJK.Owners[mine].Grade)}). REROLL: ${Cfg.RerollCost.Value}.\n\n");
            return sb.ToString();
        }

        static TerminalNode Node(string text)
        {
            var node = ScriptableObject.CreateInstance<TerminalNode>();
            node.displayText = text;
            node.clearPreviousText = true;
            return node;
        }
    }
}
