/*
 * Rebuilds fixed-length packets from a byte stream that can arrive in chunks of any size. AddData
 * appends bytes to one shared list. GetPackets is a lazy iterator that finds Header, drops the
 * bytes before it, checks the optional Footer at the end of the packet, and yields copies of
 * PacketSize bytes, removing each from the list. Bytes are consumed only while the caller
 * enumerates, and a partial packet stays in the list for the next call.
 */
using System.Collections.Generic;

namespace ValteNo.CommonModule;

/// <summary>
/// 数据缓冲区
/// </summary>
public class DataBuffer
{
    // 数据包起始标记
    public byte[] Header { get; set; } = new byte[2];
    // 数据包结束标记（可选，用于更严格的情况）
    public byte[] Footer { get; set; } = [];
    // 包长度限制
    public int PacketSize { get; set; } = 20;

    // 累积的待处理数据
    private readonly List<byte> _buffer = new(100);

    /// <summary>
    /// 添加新数据到缓冲区
    /// </summary>
    public void AddData(byte[] data)
    {
        if (data.Length == 0)
        {
            return;
        }
        _buffer.AddRange(data);
    }

    /// <summary>
    /// 尝试获取所有可解析的数据包
    /// </summary>
    public IEnumerable<byte[]> GetPackets()
    {
        // 持续解析直到无法再解析
        while (_buffer.Count >= PacketSize)
        {
            // 尝试找到包头
            int headerIndex = FindHeader();

            // 如果没有找到包头
            if (headerIndex == -1)
            {
                // 保留最后Header.Length字节（可能是部分包头）
                if (_buffer.Count < Header.Length) {
                    break;
                }
                // Keeps the last Header.Length bytes so that a header split across two AddData
                // calls can still match later; with 25 bytes and a 2-byte header, 23 bytes are
                // removed.
                _buffer.RemoveRange(0, _buffer.Count - Header.Length);
                break;
            }

            // 移除包头之前的数据
            if (headerIndex > 0)
            {
                // After this step the header is at index 0, which CheckFooter and the copy below
                // depend on.
                _buffer.RemoveRange(0, headerIndex);
            }

            // 检查是否有足够数据
            if (_buffer.Count < PacketSize)
            {
                break;
            }

            // 验证包尾（如果设置了）
            if (CheckFooter())
            {
                // 提取完整包
                byte[] packet = new byte[PacketSize];
                _buffer.CopyTo(0, packet, 0, PacketSize);
                _buffer.RemoveRange(0, PacketSize);

                yield return packet;
            }
            else
            {
                // 无有效包尾，丢弃无效包头
                _buffer.RemoveRange(0, Header.Length);
            }
        }
    }

    private bool CheckFooter()
    {
        // 包尾检查（可选）
        if (Footer.Length == 0) { return true; }
        for (int i = 0; i < Footer.Length; i++)
        {
            // The footer must fill the last Footer.Length bytes of the packet: with PacketSize 20
            // and a 2-byte footer, those are indexes 18 and 19.
            if (_buffer[PacketSize - Footer.Length + i] != Footer[i])
            {
                return false;
            }
        }
        return true;
    }

    private int FindHeader()
    {
        for (int i = 0; i <= _buffer.Count - Header.Length; i++)
        {
            bool isMatch = true;
            for (int j = 0; j < Header.Length; j++)
            {
                if (_buffer[i + j] != Header[j])
                {
                    isMatch = false;
                    break;
                }
            }
            if (isMatch)
            {
                return i;
            }
        }
        return -1;
    }

    public void Clear()
    {
        _buffer.Clear();
    }

    public int BufferSize => _buffer.Count;
}
