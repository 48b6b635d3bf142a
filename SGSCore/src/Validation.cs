/*
 * Declares a Validation class whose parameterless Validate method performs no work.
 */
namespace SGSCore
{
    public class Validation
    {
        public void Validate() {

        }
    }
}
