namespace NordaTor.Data
{
    // States of the card's HTTP/SOAP receive loop (QuadeDex.Core.AlnoRexCardReceiveThread, LordaRex.Core.AlnoRexCardReceiver).
    public enum HTTPREQUESTSTATUS
    {
        HTTP_REQUEST_STATE_IDLE,
        HTTP_REQUEST_STATE_RECEIVING_HEADERS,
        HTTP_REQUEST_STATE_RECEIVING_BODY,
        HTTP_REQUEST_STATE_RECEIVING_BODY_MULTIPART,
        HTTP_REQUEST_STATE_DRAINING
    }
}
