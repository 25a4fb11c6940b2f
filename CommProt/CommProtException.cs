/*
 * Exception for protocol errors that builds its message in steps: it localizes the base message
 * through the protocol object, then fills in the stored format parameters, then appends
 * AdditionalInfo in brackets. The second constructor turns a command byte and response bytes into
 * a lowercase hex line and keeps it in AdditionalInfo.
 */
using System.Text;

namespace CommProt
{
    public class CommProtException : System.Exception
    {
        /// <summary>
        /// May be null; Message then uses the raw base message without localizing it.
        /// </summary>
        private readonly ACommProtBase _commProt;

        public Device Device
        {
            get;
            internal set;
        }

        public object[] StringFormatParams
        {
            get;
            internal set;
        }

        public string AdditionalInfo
        {
            get;
            internal set;
        }

        public CommProtException(ACommProtBase commProt, string message, object[] stringFormatParams = null)
            : base(message)
        {
            _commProt = commProt;
            this.Device = null;
            this.StringFormatParams = stringFormatParams;
            this.AdditionalInfo = null;
        }

        public CommProtException(ACommProtBase commProt, string message, byte cmd, byte[] response, object[] stringFormatParams = null)
            : this(commProt, message, stringFormatParams)
        {
            if (response != null)
            {
                System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                // Example: cmd 0x1A with response {0x01, 0xFF} gives "1a: 01 ff " before trimming,
                // so "1a: 01 ff" is stored.
                stringBuilder.Append(string.Format("{0:x2}: ", cmd));
                foreach (byte b in response)
                {
                    stringBuilder.Append(string.Format("{0:x2} ", b));
                }
                this.AdditionalInfo = stringBuilder.ToString().TrimEnd();
            }
        }

        public override string Message
        {
            get
            {
                string text = base.Message;
                if (_commProt != null)
                {
                    // The base message is what gets localized, so the format placeholders must
                    // survive translation.
                    text = _commProt.LocalizeString(base.Message);
                }
                if (StringFormatParams != null)
                {
                    bool appendParams = true;
                    // Formatting is tried only when a brace is present; without one, the
                    // parameters are always appended.
                    if (text.Contains('{'))
                    {
                        try
                        {
                            // A format error, such as a placeholder index beyond the parameter
                            // count, is swallowed so the append fallback runs instead.
                            text = string.Format(text, StringFormatParams);
                            appendParams = false;
                        }
                        catch
                        {
                        }
                    }
                    // Fallback appends each parameter as " [value]"; a null parameter gives " []".
                    if (appendParams)
                    {
                        foreach (object obj in StringFormatParams)
                        {
                            text = text + " [" + obj + "]";
                        }
                    }
                }
                if (AdditionalInfo != null)
                {
                    // Example: "Timeout" with info "1a: 01 ff" gives "Timeout [1a: 01 ff]".
                    return text + " [" + AdditionalInfo + "]";
                }
                return text;
            }
        }
    }
}
