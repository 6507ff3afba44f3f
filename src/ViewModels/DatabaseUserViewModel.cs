/*
 * Holds database login details, splitting a "DOMAIN\name" user string into its domain and name
 * parts.
 */
using System.Collections.Generic;

namespace Lorvitor.Datastore.ViewModels
{
    public class DatabaseUserViewModel 
    {
        public string User { get; set; }
        public string ParsedUser{
            get{
                
                // For "CORP\svc" this gives "svc" and Domain gives "CORP"; without a backslash
                // both are empty, and a null User throws.
                return User.IndexOf('\\') != -1 ? User.Split('\\')[1] : "";
            }
        }
        public bool IsWindowsAuthentication { get; set; }
        public string Password { get; set; }
        public string Domain
        {
            get {

                return User.IndexOf('\\') != -1 ? User.Split('\\')[0] : "";
            }
        }
        public List<string> Permissions { get; set; }
        public bool? Success { get; set; }
        public string Message { get; set; }
    }



}
