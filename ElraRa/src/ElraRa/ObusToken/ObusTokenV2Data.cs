/*
 * Pairs client data with a user. It can be built either from a Usuario directly or from a
 * user-data wrapper.
 */
namespace ElraRa.ObusToken
{
    public class ObusTokenV2Data
    {
        public ObusTokenV2ClientData Cliente { get; set; }
        public Usuario Usuario { get; set; }

        public ObusTokenV2Data ( ObusTokenV2ClientData cliente, Usuario usuario )
        {
            Usuario = usuario;
            Cliente = cliente;
        }

        private ObusTokenV2ClientData client;
        private ObusTokenV2UserData user;

        /// <summary>
        /// Also keeps both arguments in private fields. A null wrapper leaves Usuario null through
        /// the null-conditional access.
        /// </summary>
        public ObusTokenV2Data(ObusTokenV2ClientData client, ObusTokenV2UserData user) {
            this.client = client;
            this.user = user;
            Cliente = client;
            Usuario = user?.Usuario;
        }

    }
}
