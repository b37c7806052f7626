namespace TeldaLor.PcLink.Connection {
    /// <summary>StartListenMeter的thread偵測到meter時呼叫</summary>
    /// <param name="connection">已連線到meter的connection</param>
    public delegate void MeterIsConnectedCallback(AbstractConnection connection);
}
