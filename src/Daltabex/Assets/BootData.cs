/*
 * Holds a game folder and time limit; GetPath appends the folder string directly to the root.
 */
namespace Daltabex
{
    public class BootData 
    {
        public string PathToGameFolder;

        public int TimeLimit;

        public string GetPath()
        {
            return PathContainer.Root + PathToGameFolder;
        }

    }

}
