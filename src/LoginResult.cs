namespace TalneDex
{
    // resposta do site ao login; error diz por que o login foi recusado
    public class LoginResult
    {
        public bool ok;
        public string error;
    }
}
