/*
 * Ties a symmetric command key to one command file for wrapping. It supplies the fixed top-level
 * key 1, the payload type "ck", and associated data that carries the file's Title under "File
 * Title", so that data changes whenever Title changes. A separate helper produces the per-variable
 * associated data used by the context's encryption.
 */
using System.Text;
using Obvino.Common.Client.UI;
using Obvino.Common.Proto.Crypto;
using Qrs.App.Qrs.Cli.Models;
using Qrs.Client.Context;
using Qrs.Proto;

namespace Qrs.App.Qrs.Cli.Payload
{
    public class CommandKeyWrapper : Wrapper<CryptoKey>
    {
        public CommandFile CommandFile { get; set; }
        public string DekId { get; set; }


        public CommandKeyWrapper(ClientContext context, CommandFile commandFile) : base(context.AppName)
        {
            CommandFile = commandFile;
        }

        public override int GetImmutableTopLevelKey()
        {
            return 1;
        }

        public override string GetPayloadType()
        {
            return "ck";
        }

        public override AssociatedData2 GetAssociatedData2()
        {
            AssociatedData2 ad = new AssociatedData2()
            {
                KekName = string.Empty
            };

            ad.AssociatedDataItems.Add(new AssociatedDataItem
            {
                Key = "File Title", Value = CommandFile.Title
            });

            return ad;
        }

        /// <summary>
        /// The name's UTF-8 bytes, so "Token" gives five bytes; the same bytes must be passed at
        /// encryption and at decryption.
        /// </summary>
        public byte[] GetAssociatedDataForEnvarItem(string envarName)
        {
            return Encoding.UTF8.GetBytes(envarName);
        }
    }
}
