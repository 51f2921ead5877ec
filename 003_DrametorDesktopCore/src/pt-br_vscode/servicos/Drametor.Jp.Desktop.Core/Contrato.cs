namespace Drametor.Jp.Desktop;

public enum MapCentral
{
    VelriLia,
    JaraguaDoSul,
    Sertaozinho,
    Gravatai,
    Aracaju,
    Igarape,
    LagoaVermelha,
    Medianeira,
    PilarDoSul,
    Zalrivex,
    Municipio1072
}
