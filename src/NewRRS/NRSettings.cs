/*
 * Holds one shared global settings object and a list of local settings, both static and created
 * when the class is first used.
 */
using System.Collections.Generic;

namespace NewRRS
{
    public static class Settings 
    {
        #region Main Classes
        public static NewRRS_Settings global = new NewRRS_Settings()
        {

        };


        public static List<NewRRS_Settings> local = new List<NewRRS_Settings>();
        #endregion Main Classes
    }
}
