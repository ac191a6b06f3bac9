namespace torneTec.PlatformManagement.Service
{
    //================================================================================

    public interface IServiceLogger
    {
        //--------------------------------------------------------------------------------

        void LogInfo (string message);

        //--------------------------------------------------------------------------------

        void LogWarning (string message);

        //--------------------------------------------------------------------------------

        void LogError (string message);
    
    } // interface IServiceLogger

    //================================================================================

} // namespace torneTec.PlatformManagement.Service
