/*
 * Contract for mission node editors with Save and Cancel actions.
 */
namespace DravaLix.PkgUserInterfaceNavigation.Mission
{
    interface IEditMissionNode
    {
        void Save();
        void Cancel();
    }
}
