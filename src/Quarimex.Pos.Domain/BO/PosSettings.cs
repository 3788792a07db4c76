/*
 * Base settings holding the POS login and its password.
 */
namespace Quarimex.Pos.Domain.BO
{
    public class PosSettings
    {
        public string Login { get; set; }
        public string Password { get; set; }
    }
}
