namespace QuadeDex.Data
{
    public class ActivationData
    {
        public string MacAddress { get; set; }
        public string Entropy { get; set; }
    }
}
