/*
 * Two static string constants, each holding its own field name as its value.
 */
namespace Selveza.Model
{
    internal class MessageToken
    {
        public static readonly string LoadContent = "LoadContent";

        public static readonly string LoadServer = "LoadServer";
    }
}
