using System.Numerics;

namespace ValteNo.CommonModule;

/// <summary>
/// Input vectors are assumed to be unit length. Asin returns NaN for a component outside [-1, 1].
/// </summary>
public static class GameDataConverter
{
    /// <summary>
    /// 计算上下倾角（Pitch/俯仰角）
    /// </summary>
    /// <param name="forwardX">前方向量X分量</param>
    /// <param name="forwardY">前方向量Y分量</param>
    /// <param name="forwardZ">前方向量Z分量（未使用）</param>
    /// <returns>Pitch角度（度）</returns>
    public static float CalculatePitch(float forwardX, float forwardY, float forwardZ)
    {
        // Pitch角度定义为前方向量在游戏坐标系中Y轴（上方向）与水平XZ平面的夹角
        // 根据三角函数的定义，这等于asin(forwardY)
        // 因为当前方角度向量Y=sin(θ)时，θ就是我们需要的pitch角度
        return MathF.Asin(forwardY) * (180f / MathF.PI);
    }

    /// <summary>
    /// 计算横滚角（Roll）
    /// </summary>
    /// <param name="rightX">右方向量X分量</param>
    /// <param name="rightY">右方向量Y分量</param>
    /// <param name="rightZ">右方向量Z分量（未使用）</param>
    /// <returns>Roll角度（度）</returns>
    public static float CalculateRoll(float rightX, float rightY, float rightZ)
    {
        // Roll通常通过前方向量和上方向量的关系来计算
        // 但在游戏中，Roll直接对应右方向量Y分量的反正弦
        return MathF.Asin(rightY) * (180f / MathF.PI);
    }

    /// <summary>
    /// 计算偏航角（Yaw）
    /// </summary>
    /// <param name="forwardX">前方向量X分量</param>
    /// <param name="forwardZ">前方向量Z分量</param>
    /// <returns>Yaw角度（度）</returns>
    public static float CalculateYaw(float forwardX, float forwardZ)
    {
        // Yaw角度是前方向量在游戏坐标系XZ平面投影与Z轴的夹角
        float yaw = MathF.Atan2(forwardX, forwardZ) * (180f / MathF.PI);

        // 将角度规范到[0, 360)度范围
        if (yaw < 0)
        {
            // Atan2 returns (-180, 180]. Adding 360 to negative values maps the result into [0,
            // 360). For example, -90 becomes 270.
            yaw += 360;
        }

        return yaw;
    }

    /// <summary>
    /// 将世界坐标系下的速度分量转换为载具坐标系下的速度分量 (Y轴向上系统)
    /// 使用左方向量而不是右方向量
    /// </summary>
    /// <param name="worldVelocity">世界坐标系下的速度向量</param>
    /// <param name="forwardVector">载具前方向量</param>
    /// <param name="leftVector">载具左方向量</param>
    /// <returns>
    /// 载具坐标系下的速度向量：
    /// X分量 -> 前后方向 (正方向为前方)
    /// Y分量 -> 左右方向 (正方向为左方)
    /// Z分量 -> 上下方向 (正方向为上方)
    /// </returns>
    public static Vector3 TransformToVehicleCoordinates_YUpWithLeftVector(Vector3 worldVelocity, Vector3 forwardVector, Vector3 leftVector)
    {
        // 将左方向量转换为右方向量（取反）
        Vector3 rightVector = new Vector3(-leftVector.X, -leftVector.Y, -leftVector.Z);

        // 调用原始方法进行计算
        return TransformToVehicleCoordinates_YUp(worldVelocity, forwardVector, rightVector);
    }

    /// <summary>
    /// 将世界坐标系下的速度分量转换为载具坐标系下的速度分量 (Y轴向上系统)
    /// </summary>
    /// <param name="worldVelocity">世界坐标系下的速度向量</param>
    /// <param name="forwardVector">载具前方向量</param>
    /// <param name="rightVector">载具右方向量</param>
    /// <returns>
    /// 载具坐标系下的速度向量：
    /// X分量 -> 前后方向 (正方向为前方)
    /// Y分量 -> 左右方向 (正方向为左方)
    /// Z分量 -> 上下方向 (正方向为上方)
    /// </returns>
    public static Vector3 TransformToVehicleCoordinates_YUp(Vector3 worldVelocity, Vector3 forwardVector,
        Vector3 rightVector)
    {
        // 在现代图形API中 Y 就是上方，交换 z与y 
        Vector3 forwardNorm = new Vector3(forwardVector.X, forwardVector.Z, forwardVector.Y);
        // Swapping Y and Z moves the Y-up game axes into a Z-up frame before the projections
        // below.
        Vector3 rightNorm = new Vector3(rightVector.X, rightVector.Z, rightVector.Y);
        Vector3 velocity = new Vector3(worldVelocity.X, worldVelocity.Z, worldVelocity.Y);

        // 即使本身是规范化向量，转换矩阵过程中也可能产生误差，进行规划
        forwardNorm = Vector3.Normalize(forwardNorm);
        // Normalize of a zero vector yields NaN components, which then propagate into every
        // projection.
        rightNorm = Vector3.Normalize(rightNorm);

        // The up axis comes from cross(right, forward) in the swapped frame, so the operand order
        // sets its sign.
        Vector3 upVector = Vector3.Normalize(Vector3.Cross(rightNorm, forwardNorm));

        // 投影计算（现在是人类惯用的 X前 Y左 Z上）
        float forwardComponent = Vector3.Dot(velocity, forwardNorm);
        float leftComponent = -Vector3.Dot(velocity, rightNorm);
        float upComponent = Vector3.Dot(velocity, upVector);

        return new Vector3(
            forwardComponent, // X → 前后
            leftComponent, // Y → 左右
            upComponent // Z → 上下
        );
    }

    /// <summary>
    /// 将世界坐标系下的速度分量转换为载具坐标系下的速度分量
    /// 使用左方向量而不是右方向量
    /// </summary>
    /// <param name="worldVelocity">世界坐标系下的速度向量</param>
    /// <param name="forwardVector">载具前方向量</param>
    /// <param name="leftVector">载具左方向量</param>
    /// <returns>
    /// 载具坐标系下的速度向量：
    /// X分量 -> 前后方向 (正方向为前方)
    /// Y分量 -> 左右方向 (正方向为右方)
    /// Z分量 -> 上下方向 (正方向为上方)
    /// </returns>
    public static Vector3 TransformToVehicleCoordinatesWithLeftVector(Vector3 worldVelocity, Vector3 forwardVector, Vector3 leftVector)
    {
        // 将左方向量转换为右方向量（取反）
        Vector3 rightVector = new Vector3(-leftVector.X, -leftVector.Y, -leftVector.Z);

        // 调用原始方法进行计算
        return TransformToVehicleCoordinates(worldVelocity, forwardVector, rightVector);
    }

    /// <summary>
    /// 将世界坐标系下的速度分量转换为载具坐标系下的速度分量
    /// </summary>
    /// <param name="worldVelocity">世界坐标系下的速度向量</param>
    /// <param name="forwardVector">载具前方向量</param>
    /// <param name="rightVector">载具右方向量</param>
    /// <returns>
    /// 载具坐标系下的速度向量：
    /// X分量 -> 前后方向 (正方向为前方)
    /// Y分量 -> 左右方向 (正方向为右方)
    /// Z分量 -> 上下方向 (正方向为上方)
    /// </returns>
    public static Vector3 TransformToVehicleCoordinates(Vector3 worldVelocity, Vector3 forwardVector,
        Vector3 rightVector)
    {
        // The inputs are normalized so the dot products return speed components rather than values
        // scaled by vector length.
        forwardVector = Vector3.Normalize(forwardVector);
        rightVector = Vector3.Normalize(rightVector);

        // The operand order right, forward fixes which way up points. Swapping them flips the sign
        // of the Z result.
        Vector3 upVector = Vector3.Normalize(Vector3.Cross(rightVector, forwardVector));

        // 投影计算
        float forwardComponent = Vector3.Dot(worldVelocity, forwardVector);
        float rightComponent = Vector3.Dot(worldVelocity, rightVector);
        float upComponent = Vector3.Dot(worldVelocity, upVector);

        return new Vector3(forwardComponent, rightComponent, upComponent);
    }
}
