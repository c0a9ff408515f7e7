namespace nfsecomum
{
    public static class Rotinas
    {
        /// <summary>
        /// The ABRASF reply of an operation that this city does not offer.
        /// </summary>
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E999</Codigo>" +
                "<Mensagem>Operação " + operacao + " não implementada para este município</Mensagem></MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
        }
    }
}
