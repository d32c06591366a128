/*
 * Wraps one TCP socket with a byte list used as a receive buffer. Incoming bytes are appended with
 * AddQueue, and packets are cut off the front with GetBuffer. TcpSocket is a public field that
 * must be assigned before Send, GetIp or Close is used.
 */
using System;
using System.Collections.Generic;

using System.Net.Sockets;
using System.Net;

namespace WyglClass.Charge
{
    public class MySession
    {      
        public Socket TcpSocket;
        public List<byte> m_Buffer = new List<byte>();
       
        public MySession()
        {
           
        }

        public void Send(byte[] buf)
        {
            // A null buffer is ignored rather than sent.
            if (null != buf)
                TcpSocket.Send(buf);
        }
        /// <summary>
        ///  获取IP地址
        /// </summary>
        /// <returns></returns>
        public string GetIp()
        {
            // The address comes from RemoteEndPoint, so this is the connected peer's IP.
            IPEndPoint local = (IPEndPoint)TcpSocket.RemoteEndPoint;
            string Ip = local.Address.ToString();
            return Ip;
        }
        /// <summary>
        /// 关闭连接
        /// </summary>
        public void Close()
        {
            // Shuts down both directions, then closes and releases the socket.
            try
            {
                // If Shutdown throws, the finally block still closes the socket, and the exception
                // then propagates to the caller.
                TcpSocket.Shutdown(SocketShutdown.Both);
            }
            finally
            {
                TcpSocket.Close();
            }
        }
       
        #region AysSocket
        /// <summary>
        /// 获取Socket的Buffer数据
        /// </summary>
        /// <param name="startIndex"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public byte[] GetBuffer(int startIndex, int size)
        {
            byte[] buffer = new byte[size];
            // Copies size bytes starting at startIndex, then removes everything up to startIndex +
            // size, so any bytes before startIndex are discarded too. With 10 buffered bytes,
            // GetBuffer(2, 4) returns bytes 2..5 and leaves the former bytes 6..9 at the front. A
            // range past the end makes CopyTo throw ArgumentException before anything is removed.
            m_Buffer.CopyTo(startIndex, buffer, 0, size);
            //清除缓存
            m_Buffer.RemoveRange(0, startIndex + size);
            return buffer;
        }
        /// <summary>
        /// 写入缓存区
        /// </summary>
        /// <param name="buffer"></param>
        public void AddQueue(byte[] buffer)
        {
            m_Buffer.AddRange(buffer);
        }
        /// <summary>
        /// 清除数据包
        /// </summary>
        public void ClearQueue()
        {
            m_Buffer.Clear();
        }
        #endregion
    }
}
