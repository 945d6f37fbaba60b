/*
 * Declares the phases an encoder job can be in, nested inside a class.
 */
using System.Text;

namespace VideoConverter.Enumerations
{
    public class EncoderPhases
    {
        public enum EncoderPhase
        {
            None,
            Encoding,
            Burning,
            Erase,
            Waiting,
            Uploading
        }
    }
}
