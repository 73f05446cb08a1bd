/*
 * Pairs one line of programmer console text with the reply that ends it (Key), a wait limit in
 * milliseconds, how that reply is matched (KeyType), and a display name.
 */
using System;
 
namespace QFWizard
{
    [Serializable]
    public class CommandAndExpectedResponse
    {
        [Serializable]
        public enum eKeyType
        {
            CUSTOM,
            KEY,
            C,
            SIX
        }

        public string Key;
        public int WaitTime;
        public string Command;
        public eKeyType KeyType;
        public string Name;

        public CommandAndExpectedResponse(
            string Command,
            string Key,
            int WaitTime,
            eKeyType KeyType,
            string Name)
        {
            this.Command = Command;
            this.Key = Key;
            this.WaitTime = WaitTime;
            this.KeyType = KeyType;
            this.Name = Name;
        }

        /// <summary>
        /// Builds a script comment line. The text goes into Command, and the expected reply is the
        /// bare prompt within 3000 ms, matched as a KEY.
        /// </summary>
        public CommandAndExpectedResponse(
            string Comment,
            string Name)
        {
            this.Command = Comment;
            this.Key = "\r\n[NO MEDIA]>";
            this.WaitTime = 3000;
            this.KeyType = eKeyType.KEY;
            this.Name = Name;
                
        }
    }
}
