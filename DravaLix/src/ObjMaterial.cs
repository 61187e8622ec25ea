/*
 * Holds one named OBJ material with its ambient, diffuse and specular colors; the defaults are
 * bluish diffuse and near-white specular, and ToString returns the name.
 */
using System;
using DataTypes;

/* Object class for obj file data */
public class ObjMaterial
{
    public string name;
    public Vector3 ka;
    public Vector3 kd;
    public Vector3 ks;

    public ObjMaterial()
    {
        this.name = "none";
        this.ka = new Vector3(0.2, 0.2, 0.2);
        this.kd = new Vector3(0.2, 0.2, 0.8);
        this.ks = new Vector3(0.9, 0.9, 1.0);
    }

    public override string ToString()
    {
        return name;
    }
}
