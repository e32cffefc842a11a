namespace EasyScreen_ServeurK
{
    // ----------------------------------------------------------------
    // Mot de passe du certificat server.pfx (livré à côté du programme)
    // ----------------------------------------------------------------
    internal static class Tlsbox
    {
        public static string GetPfxPassword()
        {
            return "Sh7gmZqr7ZatO7tRtuRbmvC4";
        }
    }
}
