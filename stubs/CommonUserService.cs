// Stand-in for the sign-in service, which is not rebuilt here: it holds the signed-in user that
// Sql and CMN.HistoryRecord record. The caller sets UserId and UserName when a user signs in.
namespace TELBELIA.Persistence.Facade.Common
{
    public class CommonUserService
    {
        public static CommonUserService Current = new CommonUserService();

        public int UserId;
        public string UserName = "";

        public static string GetUserName(int id)
        {
            return Current != null && Current.UserId == id ? Current.UserName : "";
        }
    }
}
