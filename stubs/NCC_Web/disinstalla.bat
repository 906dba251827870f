@echo off
rem Stand-in del pacchetto (stubs/NCC_Web): scrive soltanto che cosa fa quello vero.
echo Rimozione della regola del firewall e dell'avvio automatico del server NCC.
