using System;
using System.Text;


/// <summary>
/// Fixed-capacity ring of strings guarded by a lock on the instance; Put on a full buffer throws,
/// so m_Used never exceeds m_Size.
/// </summary>
public class CircularBuffer
{
    private string[] m_Buffer;
    public int m_ReadPos;
    public int m_WritePos;
    public int m_Used;
    public int m_Size;

    public CircularBuffer(int size)
    {
        m_Size = size;
        m_Buffer = new string[size];

        m_ReadPos = 0;
        m_WritePos = 0;
        m_Used = 0;
    }
    public void Put(string s)
    {
        lock (this)
        {
            if (IsFull())
            {
                // Callers must check IsFull first or handle this exception.
                throw new Exception("Buffer is Full.");
            }
            m_Buffer[m_WritePos] = s;
            // With size 4, positions run 0,1,2,3,0; the fifth Put throws until a Get frees a slot.
            m_WritePos = (m_WritePos + 1) % m_Size;
            m_Used++;
        }
    }
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();
        // Dumps every slot in storage order, not read order, including null slots that were never
        // written.
        foreach (string pS in m_Buffer)
        {
            sb.Append(pS);
            sb.Append(Environment.NewLine);
        }
        return (sb.ToString());
    }
    public string Get()
    {
        lock (this)
        {
            if (IsEmpty())
            {
                // Callers must check IsEmpty first or handle this exception.
                throw new Exception("Buffer is Empty.");
            }
            string s = m_Buffer[m_ReadPos];
            m_ReadPos = (m_ReadPos + 1) % m_Size;
            m_Used--;
            return (s);
        }
    }
    public bool IsFull()
    {
        lock (this)
        {
            return (m_Used == m_Size);
        }
    }

    public bool IsEmpty()
    {
        lock (this)
        {
            return (m_Used == 0);
        }
    }

}
