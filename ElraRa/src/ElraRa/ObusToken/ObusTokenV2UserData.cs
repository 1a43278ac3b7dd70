/*
 * Describes the user claims decoded from a token payload. A wrapper holds one Usuario, whose
 * contracts and companies carry roles and per-module profiles, and Newtonsoft attributes map the
 * short JSON keys.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ElraRa.ObusToken
{
    public class ObusTokenV2UserData
    {
        public Usuario Usuario { get; set; } = new Usuario();
        /// <summary>
        /// Treats the user as present only when a nonzero id and a non-empty user type arrived. A
        /// default Usuario fails both checks.
        /// </summary>
        public bool DataOk()
        {
            return Usuario != null && Usuario.IdUsuario != 0 && !string.IsNullOrEmpty(Usuario.TipoUsuario);
        }

        /// <summary>
        /// Replaces the Usuario instead of clearing it, so any reference held elsewhere keeps the
        /// old data.
        /// </summary>
        public void ClearAll()
        {
            Usuario = new Usuario();
        }
    }

    public class Usuario
    {
        [JsonProperty("idusr")]
        public int IdUsuario { get; set; }
        [JsonProperty("tusr")]
        public string TipoUsuario { get; set; }
        [JsonProperty("cntusr")]
        public List<UsuarioContrato> UsuarioContratos { get; set; } = new List<UsuarioContrato>();
        [JsonProperty("empusr")]
        public List<UsuarioEmpresa> UsuarioEmpresas { get; set; } = new List<UsuarioEmpresa>();
    }

    public class UsuarioContrato
    {
        [JsonProperty("idcnt")]
        public int IdContrato { get; set; }
        [JsonProperty("rol")]
        public string Rol { get; set; }
        /// <summary>
        /// Nullable here, so an absent act key stays null, unlike the plain bool on UsuarioModulo,
        /// which defaults to false.
        /// </summary>
        [JsonProperty("act")]
        public bool? Activo { get; set; }
    }

    public class UsuarioEmpresa
    {
        [JsonProperty("idemp")]
        public int IdEmpresa { get; set; }
        [JsonProperty("nleg")]
        public string NumLegal { get; set; }
        [JsonProperty("rleg")]
        public bool RepLegal { get; set; }
        [JsonProperty("mods")]
        public List<UsuarioModulo> Modulos { get; set; } = new List<UsuarioModulo>();
        /// <summary>
        /// Nullable, so a company without an idcnt key keeps null instead of zero.
        /// </summary>
        [JsonProperty("idcnt")]
        public int? IdContrato { get; set; }
    }

    public class UsuarioModulo
    {
        [JsonProperty("mod")]
        public string Modulo { get; set; }
        [JsonProperty("perf")]
        public string Perfil { get; set; }
        [JsonProperty("act")]
        public bool Activo { get; set; }
    }
}
