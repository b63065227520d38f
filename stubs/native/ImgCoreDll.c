/*
 * Stand-in for the host editor's native image engine, ImgCoreDll.dll. It is built by gcc as an
 * empty Linux shared object under that name, so that CaptureOneImageCoreBridge has a real library
 * to load before the managed wrapper. The conversion itself lives in the ImageCore wrapper stand-in.
 */
