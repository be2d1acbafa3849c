namespace JalvaRo.DiskQueue.Implementation
{
    public enum OperationType : byte
    {
        Enqueue = 1,
        Dequeue = 2
    }

    /// <summary>
    /// One record of the queue's log: an enqueue of the data stored at Start with Length bytes, or
    /// a dequeue of the entry at that position.
    /// </summary>
    public class Operation
    {
        public Operation(OperationType type, int fileNumber, int start, int length)
        {
            Type = type;
            FileNumber = fileNumber;
            Start = start;
            Length = length;
        }

        public OperationType Type { get; }
        public int FileNumber { get; }
        public int Start { get; }
        public int Length { get; }
    }
}
