/*
 * Strips the bearer prefix from an authorization value and decodes the user data in it. It returns
 * null when the input is empty or when reading throws.
 */
using ElraRa.Models.Services;
using System.Threading.Tasks;
namespace ElraRa.ObusToken
{
    public class ObusTokenDeserialize
    {
        public async Task<ObusTokenV2UserData> DeserializeUser(string t)
        {
            ObusTokenV2UserData resultado = null;

            try{
                if(t.Length>0){
                     // Drops the first seven characters without checking them, so "Bearer
                     // abc.def.ghi" becomes "abc.def.ghi". A null input or one shorter than seven
                     // characters throws and is logged.
                     var tokenSinBearer = t.Substring("bearer ".Length);

                   
                    ObusTokenV2ClientData client = ObusTokenV2ClientDataProvider.Get(tokenSinBearer);

                    
                    ObusTokenV2UserData user = ObusTokenV2UserDataProvider.Get(tokenSinBearer);
                    resultado = user;
                }
            }catch(System.Exception ex){
                Helper.Elog("Error al leer el token: " + ex.Message, false);
            }
            return resultado;
        }
    }
}
